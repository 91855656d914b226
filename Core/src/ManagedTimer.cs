namespace Core
{
    /// <summary>
    /// The timer every part of Core uses: a System.Timers.Timer.
    /// </summary>
    public class ManagedTimer : System.Timers.Timer
    {
        public ManagedTimer()
        {
        }

        public ManagedTimer(double interval) : base(interval)
        {
        }
    }
}
