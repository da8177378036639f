// A stand-in for the Windows registry, compiled in off Windows only: each key is a folder and each
// value a file holding its text, below the folder that REGISTRY_ROOT names (else ~/.registry).
namespace Microsoft.Win32;

/// The two hives the program opens.
internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
}

/// One key: its folder is found again at each call, so a changed REGISTRY_ROOT takes effect at once.
internal sealed class RegistryKey(string path) : IDisposable
{
    /// The file that holds the key's unnamed default value, "".
    const string DefaultValueFile = "(Default)";

    string Folder => Path.Combine(Environment.GetEnvironmentVariable("REGISTRY_ROOT") is { Length: > 0 } root
        ? root : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry"), path);

    string ValueFile(string name) => Path.Combine(Folder, name.Length == 0 ? DefaultValueFile : name);

    RegistryKey Sub(string name) => new(Path.Combine(path, Path.Combine(name.Split('\\'))));

    /// Null when the key is absent.
    public RegistryKey? OpenSubKey(string name) { var k = Sub(name); return Directory.Exists(k.Folder) ? k : null; }

    /// Opens the key, creating it when it is absent.
    public RegistryKey CreateSubKey(string name) { var k = Sub(name); Directory.CreateDirectory(k.Folder); return k; }

    /// Null when the value is absent.
    public object? GetValue(string name) => File.Exists(ValueFile(name)) ? File.ReadAllText(ValueFile(name)) : null;

    public void SetValue(string name, object value) => File.WriteAllText(ValueFile(name), value.ToString());

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (File.Exists(ValueFile(name))) File.Delete(ValueFile(name));
        else if (throwOnMissingValue) throw new ArgumentException("No value named " + name);
    }

    public void Dispose() { }
}
