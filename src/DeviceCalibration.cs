using System;
using System.Globalization;

namespace Dormelia.CX
{
	// A raw reading as the device gives it.
	public class RawSample
	{
		internal bool   _AccelerationValid = false;
		internal UInt16 _Acceleration_X    = 0;
		internal UInt16 _Acceleration_Y    = 0;
		internal UInt16 _Acceleration_Z    = 0;
		internal bool   _TemperatureValid  = false;
		internal double _Temperature       = 0;
	}

	// A calibrated reading, acceleration in g.
	public class Sample
	{
		internal bool   _AccelerationValid = false;
		internal double _Acceleration_X    = 0;
		internal double _Acceleration_Y    = 0;
		internal double _Acceleration_Z    = 0;
		internal bool   _TemperatureValid  = false;
		internal double _Temperature       = 0;

		public bool AccelerationValid
		{
			get { return _AccelerationValid; }
		}
		public double Acceleration_X
		{
			get { return _Acceleration_X; }
		}
		public double Acceleration_Y
		{
			get { return _Acceleration_Y; }
		}
		public double Acceleration_Z
		{
			get { return _Acceleration_Z; }
		}
		public bool TemperatureValid
		{
			get { return _TemperatureValid; }
		}
		public double Temperature
		{
			get { return _Temperature; }
		}
	}

	public class DeviceCalibration
	{
		// Offset X, scale X, offset Y, scale Y, offset Z, scale Z: offsets in raw counts at 0 g,
		// scales in counts per g; null until a calibration is parsed.
		private double[] _Calibration = null;

		// Six numbers separated by commas, in invariant culture, none of the scales 0.
		public bool ParseCalibration (String Calibration)
		{
			String[] Fields = Calibration.Split (',');
			double[] Values = new double[6];

			if (Fields.Length != 6)
				return false;

			for (int i = 0; i < Fields.Length; i++)
				if (!Double.TryParse (Fields[i], NumberStyles.Float, CultureInfo.InvariantCulture,
				                      out Values[i]))
					return false;

			if (Values[1] == 0 || Values[3] == 0 || Values[5] == 0)
				return false;

			_Calibration = Values;
			return true;
		}

		public Sample CalibrateSample (RawSample Raw)
		{
			Sample Result = new Sample ();

			Result._AccelerationValid = Raw._AccelerationValid && _Calibration != null;
			if (Result._AccelerationValid) {
				Result._Acceleration_X = (Raw._Acceleration_X - _Calibration[0]) / _Calibration[1];
				Result._Acceleration_Y = (Raw._Acceleration_Y - _Calibration[2]) / _Calibration[3];
				Result._Acceleration_Z = (Raw._Acceleration_Z - _Calibration[4]) / _Calibration[5];
			}
			Result._TemperatureValid = Raw._TemperatureValid;
			Result._Temperature = Raw._Temperature;

			return Result;
		}
	}
}
