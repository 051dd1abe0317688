namespace DalviRo.Avatar.Core
{
    // Input for one frame of first-person driving.
    //
    //  Yaw      -1..1   turn
    //  Throttle -1..1   drive (forward+, backward−)
    //  Run              sprint
    //  HasHeight/Height requested eye height.
    internal sealed class DriverCommand
    {
        public double Yaw;
        public double Throttle;
        public bool Run;
        public bool HasHeight;
        public double Height;
        public double SpeedScale = 1.0;

        public void Reset()
        {
            // Reset sets SpeedScale back to 1.0, its initial value, rather than 0.
            Yaw = 0; Throttle = 0; Run = false; SpeedScale = 1.0;
            HasHeight = false; Height = 0;
        }
    }
}
