namespace CompiledAvaloniaXaml
{
    /// <summary>The styles of Styles/Controls.axaml, filled in by <see cref="PopulateStyles"/>.</summary>
    public partial class CoreThemeLoader : global::Avalonia.Styling.Styles
    {
        public CoreThemeLoader()
        {
            PopulateStyles(null!, this);
        }
    }
}
