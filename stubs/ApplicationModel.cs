/*
 * Stand-in for the MSIX package host on machines without Windows: the app's local folder, its
 * package identity and its startup task. The local folder is ZalreVo under the user's local
 * application data (XDG_DATA_HOME, else ~/.local/share); each task's state is a file there.
 */
using Windows.Storage;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new();
        public StorageFolder LocalFolder { get; } = new();
    }

    public sealed class StorageFolder
    {
        public string Path => Directory.CreateDirectory(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZalreVo")).FullName;
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new();
        public PackageId Id { get; } = new();
    }

    public sealed class PackageId
    {
        public string Name => "ZalreVo";
        public string FamilyName => "ZalreVo_standin";
    }

    public enum StartupTaskState { Disabled, Enabled }

    public sealed class StartupTask
    {
        private readonly string file;
        private StartupTask(string id) => file = Path.Combine(ApplicationData.Current.LocalFolder.Path, "startup-" + id + ".txt");
        public static Task<StartupTask> GetAsync(string taskId) => Task.FromResult(new StartupTask(taskId));
        public StartupTaskState State
        {
            get => File.Exists(file) ? Enum.Parse<StartupTaskState>(File.ReadAllText(file)) : StartupTaskState.Disabled;
            private set => File.WriteAllText(file, value.ToString());
        }
        public Task<StartupTaskState> RequestEnableAsync() { State = StartupTaskState.Enabled; return Task.FromResult(State); }
        public void Disable() => State = StartupTaskState.Disabled;
    }
}
