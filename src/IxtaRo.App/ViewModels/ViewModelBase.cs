/*
 * Empty abstract base giving view models ObservableObject property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxtaRo.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
