/*
 * Lists sensor kinds: None is 0, and the others count up from 1.
 */
namespace JaltaRia
{
    public enum PhysicalSensorType_t
    {
        None = 0,
        Accelerometer,
        Gyrometer,
        Magnetometer,
        LightSensor
    }
}
