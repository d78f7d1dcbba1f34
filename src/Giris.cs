namespace NalburiyePro;

using System;
using CY.Arayuz;

/// <summary>
/// Programın giriş noktası.
/// CY.Arayuz'un hazır Calistir metodunu çağırır.
/// </summary>
public static class Giris
{
    /// <summary>
    /// WPF needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The launcher's return value becomes the process exit code.
        return Baslat.Calistir(new NalburiyeProSektoru(), args);
    }
}
