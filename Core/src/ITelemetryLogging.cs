/*
 * A sink that takes one telemetry record line, such as the ToString result of a telemetry class.
 */
namespace Core
{
    public interface ITelemetryLogging
    {
        void Log(string probeLine);
    }
}
