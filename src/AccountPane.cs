using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;

namespace Selrivio;

/// <summary>
/// The Account tab body. It holds the sign-in form (e-mail, password with a show/hide
/// eye, a notice box, and register / forgot-password buttons), a verification-code step,
/// and the signed-in panel. That panel shows the avatar, e-mail, plan, trial end, this
/// computer's activation state, an activation card, a manage link and sign-out.
/// </summary>
public partial class AccountPane : UserControl
{
}
