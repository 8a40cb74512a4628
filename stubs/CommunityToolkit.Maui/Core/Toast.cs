// Stands in for CommunityToolkit.Maui.Core.ToastDuration and IToast.
namespace CommunityToolkit.Maui.Core;

public enum ToastDuration { Short, Long }

public interface IToast
{
    Task Show(CancellationToken token = default);
}
