// Stand-in for the mod loader's log (BepInEx.Logging): one line a message on standard output.
namespace BepInEx.Logging;

public class ManualLogSource
{
    private readonly string _name;

    public ManualLogSource(string name) => _name = name;

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data) =>
        System.Console.WriteLine($"[{level}: {_name}] {data}");
}
