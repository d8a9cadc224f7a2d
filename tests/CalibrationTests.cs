/*
 * Checks calibration parsing and scaling through CXFactory without a device, using fixed strings
 * and raw counts.
 */
using System;
using Xunit;
using Dormelia.CX;

public class CalibrationTests
{
	CXFactory Factory = new CXFactory ();

	[Fact]
	public void ValidateCalibrationNeedsSixNumbersAndNoZeroScale ()
	{
		Assert.True (Factory.ValidateCalibration ("2048,1024,2000.5,1000,2100,1e3"));
		Assert.False (Factory.ValidateCalibration (""));
		Assert.False (Factory.ValidateCalibration ("2048,1024,2048,0,2048,1024"));
	}

	[Fact]
	public void CalibrateSampleGivesGPerAxis ()
	{
		// The expected values follow (raw − offset) / scale: X is (3072 − 2048) / 1024 = 1, Y is
		// (1500 − 2000) / 500 = −1, and Z is (50 − 0) / 100 = 0.5.
		Sample First = Factory.CalibrateSample ("2048,1024,2000,500,0,100", 3072, 1500, 50, 21.5);
		Sample Second = Factory.CalibrateSample ("2048,1024,2000,500,0,100", 1024, 2000, 0, -3);
		// With only two fields, no calibration applies, so acceleration stays invalid while the
		// temperature is still passed through.
		Sample Unset = Factory.CalibrateSample ("2048,1024", 3072, 1500, 50, 21.5);

		Assert.True (First.AccelerationValid);
		Assert.Equal (new[] { 1.0, -1.0, 0.5 },
		              new[] { First.Acceleration_X, First.Acceleration_Y, First.Acceleration_Z });
		Assert.Equal (21.5, First.Temperature);
		Assert.Equal (new[] { -1.0, 0.0, 0.0 },
		              new[] { Second.Acceleration_X, Second.Acceleration_Y, Second.Acceleration_Z });
		Assert.Equal (-3, Second.Temperature);
		Assert.False (Unset.AccelerationValid);
		Assert.True (Unset.TemperatureValid);
	}
}
