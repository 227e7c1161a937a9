namespace UOClone.UOData.Unity
{
    /// <summary>
    /// Stand-in for the renderer's full-screen pass that turns the world grey while the local
    /// player is dead: it holds the amount (0 colour .. 1 grey) and draws nothing.
    /// </summary>
    public static class UODeathGrayscaleFeature
    {
        public static float Amount;
    }
}
