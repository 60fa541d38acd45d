/*
 * Assigns fixed numeric codes to calibration get and set requests, such as angle, hysteresis,
 * screen and lid detection. Each member is given an explicit value, so renumbering one changes the
 * code it stands for.
 */
namespace JaltaRia
{
    public enum CalibrationType_t
    {
        GetZeroLevelCalibration = 1,


        SetAngle = 186,
        GetAngle = 171,
        SetHysteresis = 202,
        GetHysteresis = 172,
        SetBase = 173,
        SetScreen = 218,
        GetReference = 221,
        LidDetect = 0x3A,
        GetLidDetect = 0xAA,
        EnableLidDetect = 0xAB,
        DisableLidDetect = 0xBA,

        GetMagnetometerCalibrationDataString = 20,

        SetMinimumGoodnessForRecovery = 0x94,
        SetMinimumGoodnessMask = 0x80,
    }
}
