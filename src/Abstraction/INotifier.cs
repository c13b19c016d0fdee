/*
 * Shows the user a notice of one kind, with optional detail such as an error message.
 */
using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

public interface INotifier
{
    void Notify(NotificationKind kind, string? detail = null);
}
