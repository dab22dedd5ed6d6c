/*
 * Contextual menu contract that exposes the media registration view model it acts on.
 */
namespace OblaRo.ViewModels.MediaRegistration;

public interface IMediaRegistrationContextualMenuViewModel : IContextualMenuViewModel
{
    IMediaRegistrationViewModel Target { get; }
}
