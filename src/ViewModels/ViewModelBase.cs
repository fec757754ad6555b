/*
 * Base of the view models, giving them ReactiveObject's change notification; adds nothing.
 */
using ReactiveUI;

namespace EvriTro.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
