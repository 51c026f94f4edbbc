/*
 * Collects print settings in a window and closes with a PrintOptions on Print, or null on Cancel.
 * The constructor fills the paper and page labels, then starts loading printers without awaiting
 * them, and an empty or failed printer list disables Print. The copies field is kept between 1 and
 * 99 and feeds the summary line. Print_OnClick reads every control at click time and needs only a
 * chosen printer to close.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxtaRo.Engine.Abstractions;

namespace IxtaRo.App.Views;

/// <summary>
/// The print settings panel — printer, copies, pages, paper, orientation.
/// Cancel closes with no result; Print closes with a <see cref="PrintOptions"/>.
/// </summary>
public partial class PrintDialog : Window
{
    private static readonly string[] PaperSizes = ["A4", "A3", "A5", "Letter", "Legal"];

    private readonly int pageCount;
    private readonly int currentPage;
    private int copies = 1;

    /// <summary>
    /// Passes a null service, so the printer list is never loaded.
    /// </summary>
    public PrintDialog() : this(null!, 1, 1) { }

    public PrintDialog(IPrintService printService, int pageCount, int currentPage)
    {
        this.pageCount = pageCount;
        this.currentPage = currentPage;
        InitializeComponent();

        PaperBox.ItemsSource = PaperSizes;
        PaperBox.SelectedIndex = 0;
        PagesAll.Content = $"All pages ({pageCount})";
        PagesCurrent.Content = $"Current page ({currentPage})";

        UpdateSummary();
        // The task is discarded, but LoadPrintersAsync catches its own exceptions and reports them
        // in PrinterHint.
        if (printService is not null) _ = LoadPrintersAsync(printService);
    }

    private async System.Threading.Tasks.Task LoadPrintersAsync(IPrintService printService)
    {
        try
        {
            var printers = await printService.GetPrintersAsync();
            if (printers.Count == 0)
            {
                PrinterHint.Text = "No printers found. Check that printing is set up on this machine.";
                PrintButton.IsEnabled = false;
                return;
            }
            PrinterBox.ItemsSource = printers.Select(p => p.Name).ToList();
            // Prefers the printer marked as default and otherwise takes the first; with three
            // printers and no default, printers[0] is chosen.
            var chosen = printers.FirstOrDefault(p => p.IsDefault) ?? printers[0];
            PrinterBox.SelectedItem = chosen.Name;
            // Status is looked up by the selected name, so if two printers share a name, the first
            // one's status is shown.
            var status = printers.First(p => p.Name == (string?)PrinterBox.SelectedItem).Status;
            PrinterHint.Text = string.IsNullOrWhiteSpace(status) ? "" : $"Status: {status}";
        }
        catch (Exception ex)
        {
            PrinterHint.Text = "Could not list printers: " + ex.Message;
            PrintButton.IsEnabled = false;
        }
    }

    private void CopiesMinus_OnClick(object sender, RoutedEventArgs e)
    {
        // At one copy, minus leaves the count at one.
        copies = Math.Max(1, copies - 1);
        CopiesText.Text = copies.ToString();
        UpdateSummary();
    }

    private void CopiesPlus_OnClick(object sender, RoutedEventArgs e)
    {
        copies = Math.Min(99, copies + 1);
        CopiesText.Text = copies.ToString();
        UpdateSummary();
    }

    private void Orientation_OnClick(object sender, RoutedEventArgs e)
    {
        // Two-way choice: the clicked toggle is checked and the other one cleared.
        if (sender == PortraitToggle)
        {
            PortraitToggle.IsChecked = true;
            LandscapeToggle.IsChecked = false;
        }
        else
        {
            PortraitToggle.IsChecked = false;
            LandscapeToggle.IsChecked = true;
        }
    }

    private void UpdateSummary()
    {
        // Only "current page" counts as one page; the range option also counts pageCount, so 10
        // pages with 3 copies reads "10 page(s) x 3 copies".
        var pagesToPrint = PagesCurrent.IsChecked == true ? 1 : pageCount;
        SummaryText.Text = $"{pagesToPrint} page(s) x {copies} cop{(copies == 1 ? "y" : "ies")}";
    }

    private void Print_OnClick(object sender, RoutedEventArgs e)
    {
        var printer = PrinterBox.SelectedItem as string;
        // With no printer selected, the click is ignored and the dialog stays open.
        if (string.IsNullOrWhiteSpace(printer)) return;

        // A null range stands for all pages; a blank range box also falls back to null.
        string? pageRange = null;
        if (PagesCurrent.IsChecked == true) pageRange = currentPage.ToString();
        else if (PagesRange.IsChecked == true)
            pageRange = string.IsNullOrWhiteSpace(RangeBox.Text) ? null : RangeBox.Text.Trim();

        // A missing paper selection falls back to A4, and an unchecked landscape toggle means
        // portrait.
        Close(new PrintOptions(printer,
            Copies: copies,
            PageRange: pageRange,
            PaperSize: PaperBox.SelectedItem as string ?? "A4",
            Orientation: LandscapeToggle.IsChecked == true ? PrintOrientation.Landscape : PrintOrientation.Portrait,
            Collate: CollateBox.IsChecked == true));
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e) => Close(null);
}
