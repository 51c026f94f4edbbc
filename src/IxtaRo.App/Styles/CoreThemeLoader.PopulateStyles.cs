/*
 * Builds the application's visual theme in code as a sequence of Avalonia styles, each pairing a
 * selector with property setters. PopulateStyles appends every rule to the caller's Styles
 * collection through Rule. ContentPart reaches the content presenter inside a control's template.
 * DynamicResource supplies brushes that stay keyed and are looked up per styled control, while
 * StaticResource resolves font families once, at build time. Avalonia gives a later matching style
 * precedence over an earlier one for the same property, so the order of the Add calls is part of
 * the behaviour: base rules come first and class or state variants follow. The font resources must
 * already be reachable from the collection or the current application when PopulateStyles runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
namespace IxtaRo.App.Styles
{
	public partial class CoreThemeLoader
	{
		/// <summary>
		/// Appends all rules to styles in a fixed order; each call adds a full new set, so calling
		/// it twice on one collection duplicates every rule. Font families are captured as values
		/// at this moment, while brushes remain resource keys that follow later resource changes.
		/// </summary>
		public static void PopulateStyles(global::System.IServiceProvider serviceProvider, global::Avalonia.Styling.Styles styles)
		{
			// One brush instance is shared by every rule below that clears a background or border.
			// The alpha byte of the literal is zero, so it paints nothing while still being an
			// actual brush value rather than null.
			var transparent = new ImmutableSolidColorBrush(0x00FFFFFFu);

			// Window-level defaults. Font family, foreground and font size are inherited
			// properties in Avalonia, so text anywhere inside the window picks them up unless a
			// closer rule sets its own value.
			styles.Add(Rule(x => x.OfType<Window>(),
				new Setter(TemplatedControl.FontFamilyProperty, StaticResource(styles, "FontBody")),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush")),
				new Setter(TemplatedControl.FontSizeProperty, 14d),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal)));
			// These three rules set the weight directly on TextBlock, TextBox and ContentPresenter
			// instead of relying on inheritance from the window. They come before the class rules,
			// so a later class rule still wins: a TextBlock with class display-title ends up
			// ExtraBold, not Normal.
			styles.Add(Rule(x => x.OfType<TextBlock>(),
				new Setter(TextBlock.FontWeightProperty, FontWeight.Normal)));
			styles.Add(Rule(x => x.OfType<TextBox>(),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal)));
			styles.Add(Rule(x => x.OfType<ContentPresenter>(),
				new Setter(ContentPresenter.FontWeightProperty, FontWeight.Normal)));

			// Class-based text roles start here. Each reads its font family through
			// StaticResource, so the family is fixed when this method runs and a key that is not
			// found leaves the setter with whatever StaticResource returned for it.
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("display-title"),
				new Setter(TextBlock.FontFamilyProperty, StaticResource(styles, "FontDisplay")),
				new Setter(TextBlock.FontSizeProperty, 22d),
				new Setter(TextBlock.FontWeightProperty, FontWeight.ExtraBold),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextBrush")),
				new Setter(TextBlock.LineHeightProperty, 26d)));
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("panel-title"),
				new Setter(TextBlock.FontFamilyProperty, StaticResource(styles, "FontDisplay")),
				new Setter(TextBlock.FontSizeProperty, 15d),
				new Setter(TextBlock.FontWeightProperty, FontWeight.ExtraBold),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextBrush"))));
			// Section labels use the mono family at a fractional 10.5 size with the muted text
			// brush.
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("section"),
				new Setter(TextBlock.FontFamilyProperty, StaticResource(styles, "FontMono")),
				new Setter(TextBlock.FontSizeProperty, 10.5),
				new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextMuteBrush"))));
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("mono"),
				new Setter(TextBlock.FontFamilyProperty, StaticResource(styles, "FontMono")),
				new Setter(TextBlock.FontSizeProperty, 11d),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextMuteBrush"))));
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("group-label"),
				new Setter(TextBlock.FontFamilyProperty, StaticResource(styles, "FontMono")),
				new Setter(TextBlock.FontSizeProperty, 9d),
				new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextMuteBrush")),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));
			// num sets only family and weight, so size and colour still come from inheritance or
			// from other classes on the same TextBlock; with muted as well, for example, it also
			// takes the muted brush.
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("num"),
				new Setter(TextBlock.FontFamilyProperty, StaticResource(styles, "FontData")),
				new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)));
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("muted"),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextMuteBrush"))));
			// Base rule for glyph text. It sets Foreground directly on the TextBlock, and a
			// directly styled value outranks one inherited from a parent, so a button's presenter
			// foreground does not reach these glyphs; several button rules below re-set TextBlock
			// foreground for that reason.
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("pi"),
				new Setter(TextBlock.FontFamilyProperty, StaticResource(styles, "pi-font")),
				new Setter(TextBlock.FontSizeProperty, 14d),
				new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextBrush"))));
			// Both classes are required to match. The rule is added after the plain pi rule, so a
			// TextBlock with classes pi and pi16 ends at size 16 rather than 14; pi18 works the
			// same way with 18.
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("pi").Class("pi16"),
				new Setter(TextBlock.FontSizeProperty, 16d)));
			styles.Add(Rule(x => x.OfType<TextBlock>().Class("pi").Class("pi18"),
				new Setter(TextBlock.FontSizeProperty, 18d)));

			// The menu bar itself gets no background of its own.
			styles.Add(Rule(x => x.OfType<Menu>(),
				new Setter(TemplatedControl.BackgroundProperty, transparent)));
			// Child() matches only MenuItems whose logical parent is the Menu, so this padding,
			// radius and weight apply to top-level items and not to items inside submenus.
			styles.Add(Rule(x => x.OfType<Menu>().Child().OfType<MenuItem>(),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
				new Setter(TemplatedControl.FontSizeProperty, 12.5)));
			// Surface of the popup that holds submenu items: raised chrome brush, a 1-unit border
			// and 5 units of inner padding.
			styles.Add(Rule(x => x.OfType<MenuFlyoutPresenter>(),
				new Setter(TemplatedControl.BackgroundProperty, DynamicResource("RcChromeRaisedBrush")),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(13)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(5))));
			// Text colour for every MenuItem, top-level or nested.
			styles.Add(Rule(x => x.OfType<MenuItem>(),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush"))));
			// PART_LayoutRoot is matched by name inside the MenuItem template, so if a template
			// holds no Border with that name these three rules match nothing. The transparent base
			// is added first so that the hover and selected rules after it take precedence.
			styles.Add(Rule(x => x.OfType<MenuItem>().Template().OfType<Border>().Name("PART_LayoutRoot"),
				new Setter(Border.BackgroundProperty, transparent),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(9))));
			// A Class argument starting with a colon matches a pseudo-class that the control
			// toggles on itself rather than a class set in markup.
			styles.Add(Rule(x => x.OfType<MenuItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcHoverBrush"))));
			styles.Add(Rule(x => x.OfType<MenuItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcHoverBrush"))));

			// Second TextBox rule; it carries no FontWeight, so the Normal weight from the earlier
			// TextBox rule still applies alongside these setters.
			styles.Add(Rule(x => x.OfType<TextBox>(),
				new Setter(TemplatedControl.BackgroundProperty, DynamicResource("RcSurfaceBrush")),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush")),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcBorderStrongBrush")),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7, 10, 7)),
				new Setter(Layoutable.MinHeightProperty, 34d),
				new Setter(TemplatedControl.FontSizeProperty, 12.5)));
			// Hover and focus change the border of the template's PART_BorderElement rather than
			// the TextBox's own BorderBrush. Focus is added after hover, so a box that is both
			// hovered and focused shows the accent border.
			styles.Add(Rule(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcTextMuteBrush"))));
			// BoxShadows.Parse reads offset-x, offset-y, blur, spread and colour. Here 0 0 0 3
			// means no offset and no blur with a spread of 3, which draws a solid ring 3 units
			// wide around the border.
			styles.Add(Rule(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcAccentBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(1)),
				new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 0 3 #2421C9D0"))));

			// Button class rules follow one pattern: Background is set on the Button and again on
			// PART_ContentPresenter through ContentPart, and the state rules target only the
			// presenter, so the element the template paints is what changes colour.
			styles.Add(Rule(x => x.OfType<Button>().Class("primary"),
				new Setter(TemplatedControl.BackgroundProperty, DynamicResource("RcPrimaryBrush")),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcOnPrimaryBrush")),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 8, 15, 8)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
				new Setter(TemplatedControl.FontSizeProperty, 12.5)));
			// Two comma-separated shadow layers, each offset 1 unit downward with a small blur,
			// drawn under the presenter.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("primary")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcPrimaryBrush")),
				new Setter(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 1 3 0 #1A021E32, 0 1 2 0 #10021E32"))));
			// Pressed is added after pointerover; while both pseudo-classes match, the later
			// pressed rule decides the background.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("primary").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcPrimaryHoverBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("primary").Class(":pressed")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcPrimaryPressBrush"))));

			// Tool buttons use the tool brushes with a 1-unit border and the same radius and font
			// size as TextBox.
			styles.Add(Rule(x => x.OfType<Button>().Class("tool"),
				new Setter(TemplatedControl.BackgroundProperty, DynamicResource("RcToolBrush")),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush")),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 7, 11, 7)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
				new Setter(TemplatedControl.FontSizeProperty, 12.5)));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("tool")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("tool").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolHoverBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("tool").Class(":pressed")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolActiveBrush"))));
			// Added after the pointerover and pressed rules, so an active tool keeps the primary
			// brush while hovered or pressed. TextElement.ForegroundProperty on the presenter is
			// inherited by the text it hosts.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("tool").Class("active")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcPrimaryBrush")),
				new Setter(TextElement.ForegroundProperty, DynamicResource("RcOnPrimaryBrush"))));

			// pdf-btn repeats the tool button pattern with tighter padding, size 12 text and
			// vertical centring.
			styles.Add(Rule(x => x.OfType<Button>().Class("pdf-btn"),
				new Setter(TemplatedControl.BackgroundProperty, DynamicResource("RcToolBrush")),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush")),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 6, 9, 6)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
				new Setter(TemplatedControl.FontSizeProperty, 12d),
				new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("pdf-btn")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("pdf-btn").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolHoverBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("pdf-btn").Class(":pressed")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolActiveBrush"))));
			// Descendant() matches pi TextBlocks at any depth below the button, not only its
			// direct children, so glyphs nested in panels inside the content are covered.
			styles.Add(Rule(x => x.OfType<Button>().Class("pdf-btn").Descendant().OfType<TextBlock>().Class("pi"),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextBrush"))));
			// The on state is added after hover and pressed, so it keeps the primary brush under
			// either of them.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("pdf-btn").Class("on")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcPrimaryBrush")),
				new Setter(TextElement.ForegroundProperty, DynamicResource("RcOnPrimaryBrush"))));
			// Needed because the pi rules set TextBlock Foreground directly, which outranks the
			// foreground the presenter passes down. This rule is added after the pdf-btn glyph
			// rule, so glyphs in an on button take the on-primary brush.
			styles.Add(Rule(x => x.OfType<Button>().Class("pdf-btn").Class("on").Descendant().OfType<TextBlock>(),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcOnPrimaryBrush"))));
			// primary combined with pdf-btn uses the same pair of presenter and descendant rules
			// as on.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("pdf-btn").Class("primary")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcPrimaryBrush")),
				new Setter(TextElement.ForegroundProperty, DynamicResource("RcOnPrimaryBrush"))));
			styles.Add(Rule(x => x.OfType<Button>().Class("pdf-btn").Class("primary").Descendant().OfType<TextBlock>(),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcOnPrimaryBrush"))));

			// A fixed 24 by 24 square with 3 units of padding and a strong border around whatever
			// content it shows.
			styles.Add(Rule(x => x.OfType<Button>().Class("swatch"),
				new Setter(Layoutable.WidthProperty, 24d),
				new Setter(Layoutable.HeightProperty, 24d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(3)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcBorderStrongBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("swatch")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("swatch").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolHoverBrush"))));

			// Thickness takes left, top, right, bottom, so (0,0,0,1) draws only a bottom line. The
			// following chrome rules use the same idea: rail draws its right edge, inspector its
			// left, and toolbar, ribbon-band and status a single horizontal edge.
			styles.Add(Rule(x => x.OfType<Border>().Class("titlebar"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcChromeBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1))));
			styles.Add(Rule(x => x.OfType<Border>().Class("rail"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcChromeBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0))));
			styles.Add(Rule(x => x.OfType<Border>().Class("inspector"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcChromeBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(1, 0, 0, 0))));
			styles.Add(Rule(x => x.OfType<Border>().Class("toolbar"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcChromeRaisedBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1))));
			styles.Add(Rule(x => x.OfType<Border>().Class("ribbon-band"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcChromeRaisedBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0))));
			styles.Add(Rule(x => x.OfType<Border>().Class("status"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcChromeRaisedBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0))));
			// Border exposes padding through Decorator.PaddingProperty. The second shadow layer
			// has a spread of -3, shrinking it before a blur of 10 and a 4-unit downward offset.
			styles.Add(Rule(x => x.OfType<Border>().Class("card"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcCardBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(1)),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
				new Setter(Decorator.PaddingProperty, new Thickness(16)),
				new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 1 2 0 #0D021E32, 0 4 10 -3 #0F021E32"))));
			// A width of 1 with a background brush makes a thin vertical line. No height is set,
			// so it takes the height its panel gives it, less the 6-unit margin on each side.
			styles.Add(Rule(x => x.OfType<Border>().Class("divider"),
				new Setter(Layoutable.WidthProperty, 1d),
				new Setter(Border.BackgroundProperty, DynamicResource("RcBorderBrush")),
				new Setter(Layoutable.MarginProperty, new Thickness(6))));

			// For this list the selected and hover presenter backgrounds are forced to the
			// transparent brush, so item state shows no highlight, and items get no padding or
			// margin.
			styles.Add(Rule(x => x.OfType<ListBox>().Class("pages"),
				new Setter(TemplatedControl.BackgroundProperty, transparent),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))));
			styles.Add(Rule(x => x.OfType<ListBox>().Class("pages").Child().OfType<ListBoxItem>(),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
				new Setter(Layoutable.MarginProperty, new Thickness(0)),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
			styles.Add(Rule(x => x.OfType<ListBox>().Class("pages").Child().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
				new Setter(ContentPresenter.BackgroundProperty, transparent)));
			styles.Add(Rule(x => x.OfType<ListBox>().Class("pages").Child().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
				new Setter(ContentPresenter.BackgroundProperty, transparent)));

			// Thumbnail list: items get 6 units of padding and an 8-unit radius, centred content.
			styles.Add(Rule(x => x.OfType<ListBox>().Class("thumbs"),
				new Setter(TemplatedControl.BackgroundProperty, transparent),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))));
			styles.Add(Rule(x => x.OfType<ListBox>().Class("thumbs").Child().OfType<ListBoxItem>(),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(6)),
				new Setter(Layoutable.MarginProperty, new Thickness(0)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
			// Selected is added after pointerover, so a hovered selected thumbnail keeps the
			// selected brush and the 2-unit accent border. The border's radius of 8 matches the
			// item's CornerRadius.
			styles.Add(Rule(x => x.OfType<ListBox>().Class("thumbs").Child().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcHoverBrush"))));
			styles.Add(Rule(x => x.OfType<ListBox>().Class("thumbs").Child().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcSelectedBrush")),
				new Setter(ContentPresenter.BorderBrushProperty, DynamicResource("RcAccentBrush")),
				new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(2)),
				new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(8))));

			// Raised panel with a 1-unit border, radius 12 and a two-layer shadow whose second
			// layer has a spread of -8.
			styles.Add(Rule(x => x.OfType<Border>().Class("floating"),
				new Setter(Border.BackgroundProperty, DynamicResource("RcChromeRaisedBrush")),
				new Setter(Border.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(Border.BorderThicknessProperty, new Thickness(1)),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
				new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 2 8 0 #14021E32, 0 12 32 -8 #30021E32"))));

			// A 40 by 40 button with no padding and centred content. With the 18 by 18 PathIcon
			// set further down, (40 - 18) / 2 = 11 units remain around the icon on each side.
			styles.Add(Rule(x => x.OfType<Button>().Class("icon"),
				new Setter(TemplatedControl.BackgroundProperty, transparent),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(Layoutable.WidthProperty, 40d),
				new Setter(Layoutable.HeightProperty, 40d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
				new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("icon")),
				new Setter(ContentPresenter.BackgroundProperty, transparent)));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("icon").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolHoverBrush"))));
			// Added after the pointerover rule, so an active icon button keeps the accent brush
			// while hovered.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("icon").Class("active")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcAccentBrush"))));
			styles.Add(Rule(x => x.OfType<Button>().Class("icon").Descendant().OfType<PathIcon>(),
				new Setter(Layoutable.WidthProperty, 18d),
				new Setter(Layoutable.HeightProperty, 18d),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush"))));
			// A fixed brush literal rather than a resource key, so this colour does not change
			// when resources change. It comes after the general icon PathIcon rule and replaces
			// its text brush for active buttons.
			styles.Add(Rule(x => x.OfType<Button>().Class("icon").Class("active").Descendant().OfType<PathIcon>(),
				new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF021E32u))));

			// Smaller variant: 34 by 34 with 17 by 17 icons, leaving (34 - 17) / 2 = 8.5 units on
			// each side.
			styles.Add(Rule(x => x.OfType<Button>().Class("iconsm"),
				new Setter(TemplatedControl.BackgroundProperty, transparent),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(Layoutable.WidthProperty, 34d),
				new Setter(Layoutable.HeightProperty, 34d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
				new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("iconsm")),
				new Setter(ContentPresenter.BackgroundProperty, transparent)));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("iconsm").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcToolHoverBrush"))));
			styles.Add(Rule(x => x.OfType<Button>().Class("iconsm").Descendant().OfType<PathIcon>(),
				new Setter(Layoutable.WidthProperty, 17d),
				new Setter(Layoutable.HeightProperty, 17d),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush"))));
			// Re-sets glyph colour inside these buttons, for the same reason as the pdf-btn glyph
			// rule: the base pi rule already sets it directly.
			styles.Add(Rule(x => x.OfType<Button>().Class("iconsm").Descendant().OfType<TextBlock>().Class("pi"),
				new Setter(TextBlock.ForegroundProperty, DynamicResource("RcTextBrush"))));
			// Only a hovered danger button changes, and this rule follows the generic hover rule,
			// so it wins. Both this background and the glyph colour below are fixed literals, not
			// resource keys.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("iconsm").Class("danger").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFC0392Bu))));
			// Needed alongside the presenter rule because the glyph's own directly set foreground
			// would otherwise keep the normal text brush.
			styles.Add(Rule(x => x.OfType<Button>().Class("iconsm").Class("danger").Class(":pointerover").Descendant().OfType<TextBlock>().Class("pi"),
				new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu))));

			// Tool list: no background or border of its own.
			styles.Add(Rule(x => x.OfType<ListBox>().Class("tool-list"),
				new Setter(TemplatedControl.BackgroundProperty, transparent),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))));
			// The layout rule uses Descendant and matches ListBoxItems at any depth below the
			// list. The two state rules after it use Child and match only items whose logical
			// parent is this ListBox.
			styles.Add(Rule(x => x.OfType<ListBox>().Class("tool-list").Descendant().OfType<ListBoxItem>(),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
				new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 3)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9))));
			styles.Add(Rule(x => x.OfType<ListBox>().Class("tool-list").Child().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcHoverBrush"))));
			// Thickness(3,0,0,0) gives a selected item only a 3-unit accent bar on its left edge.
			// It is added after hover, so the selected look stays while the item is hovered.
			styles.Add(Rule(x => x.OfType<ListBox>().Class("tool-list").Child().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcSelectedBrush")),
				new Setter(ContentPresenter.BorderBrushProperty, DynamicResource("RcAccentBrush")),
				new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(3, 0, 0, 0)),
				new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(9))));

			// The bottom border is always 2 units with a transparent brush. The active rule only
			// swaps the brush to the accent, so the underline appears without changing the
			// button's size.
			styles.Add(Rule(x => x.OfType<Button>().Class("railtab"),
				new Setter(TemplatedControl.BackgroundProperty, transparent),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextMuteBrush")),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
				new Setter(TemplatedControl.BorderBrushProperty, transparent),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7, 10, 7)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
				new Setter(TemplatedControl.FontSizeProperty, 12.5),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("railtab")),
				new Setter(ContentPresenter.BackgroundProperty, transparent)));
			// Hover and active change Foreground on the Button itself, while the background change
			// goes to the presenter in a separate rule.
			styles.Add(Rule(x => x.OfType<Button>().Class("railtab").Class(":pointerover"),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush"))));
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("railtab").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcHoverBrush"))));
			styles.Add(Rule(x => x.OfType<Button>().Class("railtab").Class("active"),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextBrush")),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcAccentBrush"))));
			// Added after the pointerover rule, so an active tab keeps the hover brush as its
			// steady background.
			styles.Add(Rule(x => ContentPart(x.OfType<Button>().Class("railtab").Class("active")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcHoverBrush"))));

			// OfType matches the exact style key rather than derived types, so the Button railtab
			// rules do not reach ToggleButton, and it gets its own chain here. Its radius of 999
			// is far larger than the chip's height, so both short sides render fully rounded.
			styles.Add(Rule(x => x.OfType<ToggleButton>().Class("railtab"),
				new Setter(TemplatedControl.BackgroundProperty, transparent),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcTextMuteBrush")),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcBorderBrush")),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
				new Setter(TemplatedControl.FontSizeProperty, 11.5)));
			styles.Add(Rule(x => ContentPart(x.OfType<ToggleButton>().Class("railtab")),
				new Setter(ContentPresenter.BackgroundProperty, transparent)));
			styles.Add(Rule(x => ContentPart(x.OfType<ToggleButton>().Class("railtab").Class(":pointerover")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcHoverBrush"))));
			// :checked is the pseudo-class ToggleButton sets while IsChecked is true. The checked
			// presenter rule comes after the hover rule, so a checked chip keeps the primary brush
			// under the pointer.
			styles.Add(Rule(x => x.OfType<ToggleButton>().Class("railtab").Class(":checked"),
				new Setter(TemplatedControl.ForegroundProperty, DynamicResource("RcOnPrimaryBrush")),
				new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("RcPrimaryBrush"))));
			// TextElement foreground on the presenter carries the on-primary brush to the chip's
			// text content.
			styles.Add(Rule(x => ContentPart(x.OfType<ToggleButton>().Class("railtab").Class(":checked")),
				new Setter(ContentPresenter.BackgroundProperty, DynamicResource("RcPrimaryBrush")),
				new Setter(TextElement.ForegroundProperty, DynamicResource("RcOnPrimaryBrush"))));
		}

		/// <summary>
		/// Avalonia's Style constructor invokes the selector factory with no preceding selector, so
		/// each lambda starts its chain at OfType. Setters are added in the order given.
		/// </summary>
		private static Style Rule(Func<Selector, Selector> selector, params Setter[] setters)
		{
			var style = new Style(selector);
			foreach (var setter in setters)
				style.Setters.Add(setter);
			return style;
		}

		/// <summary>
		/// Given a selector such as Button.tool:pointerover, this returns a selector for the
		/// ContentPresenter named PART_ContentPresenter inside that button's template. Templates
		/// without a presenter of that name are not matched.
		/// </summary>
		private static Selector ContentPart(Selector owner)
		{
			return owner.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");
		}

		/// <summary>
		/// The returned markup extension is used directly as a setter value. Avalonia treats it as
		/// a binding that resolves the key from each styled control's resource lookup and updates
		/// when that resource changes, for example on a theme variant switch.
		/// </summary>
		private static object DynamicResource(string key)
		{
			return new DynamicResourceExtension(key);
		}

		/// <summary>
		/// Looks in the styles collection's own resources first, with no theme variant given, then
		/// in the current Application. The object found is stored in the setter once and is not
		/// looked up again. The result is null when the key is missing here and no Application
		/// exists.
		/// </summary>
		private static object StaticResource(Avalonia.Styling.Styles styles, string key)
		{
			if (styles.TryGetResource(key, null, out var value))
				return value;
			return Avalonia.Application.Current?.FindResource(key);
		}
	}
}
