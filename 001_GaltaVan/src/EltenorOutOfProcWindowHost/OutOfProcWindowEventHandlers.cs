namespace EltenorOutOfProcWindowHost
{
    /// <summary>
    /// Handles the activated, deactivated and closed events of <see cref="OutOfProcWindowManager"/>.
    /// </summary>
    internal delegate void OutOfProcWindowEventHandler(object sender, OutOfProcWindowEventArgs e);

    /// <summary>
    /// Handles the closing event of <see cref="OutOfProcWindowManager"/>; setting Cancel vetoes the close.
    /// </summary>
    internal delegate void OutOfProcWindowCancelEventHandler(object sender, OutOfProcWindowCancelEventArgs e);
}
