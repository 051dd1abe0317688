namespace DalviRo.Avatar.Rendering
{
    /// <summary>The walking engine's gait, as AvatarController sets it and VideoTake stores it as a byte.</summary>
    internal enum Locomotion : byte
    {
        Idle,
        Walk,
        Run
    }

    /// <summary>The states of <see cref="LocoGraph"/>, in the order its diagram gives them.</summary>
    internal enum LocoState
    {
        Idle = 0,
        StartWalk,
        Walk,
        StopWalk,
        StartRun,
        Run,
        StopRun,
        TurnInPlace,
        TurnStep,
        Jump,
        Land
    }

    /// <summary>
    /// What the body did this frame, in its own axes: the score the animator follows. Speeds are in
    /// model units per second, angles in radians.
    /// </summary>
    internal struct LocomotionSample
    {
        /// <summary>Travel along the facing direction and to the right of it.</summary>
        public double Forward, Lateral;

        /// <summary>Change of heading, rad/s.</summary>
        public double TurnRate;

        /// <summary>World position of the feet and the heading (0 faces +Y, turning toward +X).</summary>
        public double X, Y, Heading;

        public bool Grounded;

        /// <summary>The camera's yaw relative to the heading, and its pitch (positive looks down).</summary>
        public double CameraYaw, CameraPitch;

        /// <summary>+1 climbing stairs, −1 going down, 0 on the flat.</summary>
        public double StairSign;

        /// <summary>
        /// A hand target in the body's axes (X to the right, Y forward, Z up from the feet), the arm
        /// that reaches for it (≥ 0 right, &lt; 0 left), how far it has reached (0..1) and the palm roll.
        /// </summary>
        public double HandX, HandY, HandZ, HandSide, HandWeight, HandRoll;
    }
}
