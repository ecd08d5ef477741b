using Microsoft.Win32;

namespace Entegrasyon.Tray;

/// <summary>Kurulu kopya Windows ile birlikte başlasın diye kullanıcının Run anahtarına yazılır.</summary>
internal static class StartupRegistration
{
    public static void Ensure(bool installed)
    {
        if (!installed) return;
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        key.SetValue("AlteNexEntegrasyon", $"\"{Application.ExecutablePath}\"");
    }
}
