namespace IxtaRo.App.Styles
{
    /// <summary>The styles of Styles/Controls.axaml, filled in by <see cref="PopulateStyles"/>.</summary>
    public partial class CoreThemeLoader : Avalonia.Styling.Styles
    {
        public CoreThemeLoader()
        {
            PopulateStyles(null!, this);
        }
    }
}
