/*
 * Contract exposing only whether the open document contains forms.
 */
namespace IxtaRo.Engine.Abstractions;

public interface IPdfFormStore
{
    bool HasForms { get; }
}
