using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxtaRo.App.ViewModels;

/// <summary>
/// A flattened list of every markup (annotations, form fields and signature placeholders)
/// across all pages of an open document, with click-to-jump navigation — the “field &amp;
/// signature checklist”.
/// </summary>
public sealed class DocumentMarkups : ObservableObject
{
    private readonly List<PageViewModel> pages = new();

    /// <summary>Every markup, in document order.</summary>
    public ObservableCollection<MarkupRow> Rows { get; } = new();

    /// <summary>Just form fields — the user's to complete.</summary>
    public ObservableCollection<MarkupRow> Fields { get; } = new();

    /// <summary>Just signature placeholders — awaiting a signer.</summary>
    public ObservableCollection<MarkupRow> Signatures { get; } = new();

    public int Count => Rows.Count;

    /// <summary>Raised whenever the markup set changes.</summary>
    public event System.Action? Changed;

    /// <summary>(Re)builds the list from the open document's pages.</summary>
    public void Attach(IEnumerable<PageViewModel> documentPages)
    {
        // Detach first so calling Attach again doesn't subscribe twice to a page and list its
        // markups twice.
        Detach();
        foreach (var page in documentPages)
        {
            pages.Add(page);
            page.Annotations.CollectionChanged += OnAnnotationsChanged;
        }
        Rebuild();
    }

    public void Clear()
    {
        Detach();
        // With no pages left, the rebuild empties every list and still raises Changed.
        Rebuild();
    }

    private void Detach()
    {
        foreach (var page in pages)
        {
            page.Annotations.CollectionChanged -= OnAnnotationsChanged;
        }
        pages.Clear();
    }

    /// <summary>
    /// Any change on any page rebuilds all three lists from scratch, so every row is a new object
    /// afterwards.
    /// </summary>
    private void OnAnnotationsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        Rows.Clear();
        Fields.Clear();
        Signatures.Clear();
        foreach (var page in pages)
        {
            foreach (var annotation in page.Annotations)
            {
                // The same row object goes into Rows and into at most one of Fields or Signatures.
                var row = new MarkupRow(page, annotation);
                Rows.Add(row);

                if (annotation.Kind == IxtaRo.Domain.Annotations.PdfAnnotationKind.FormField)
                {
                    Fields.Add(row);
                }
                else if (annotation.Kind == IxtaRo.Domain.Annotations.PdfAnnotationKind.SignatureField)
                {
                    Signatures.Add(row);
                }
            }
        }

        // Count is derived from Rows and raises no notice of its own, so it is announced here.
        OnPropertyChanged(nameof(Count));
        Changed?.Invoke();
    }
}
