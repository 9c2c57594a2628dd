namespace ControllerChords
{
    /// <summary>
    /// Xbox-layout controller buttons.
    /// </summary>
    public enum PadButton
    {
        None = 0,
        A = 1,
        B = 2,
        X = 3,
        Y = 4,
        LB = 5,
        RB = 6,
        LT = 7,
        RT = 8,
        Back = 9,
        Start = 10,
        LeftStick = 11,
        RightStick = 12,
        DPadUp = 13,
        DPadDown = 14,
        DPadLeft = 15,
        DPadRight = 16
    }

    public enum ComboMode
    {
        Hold,
        Tap,
        Toggle
    }
}
