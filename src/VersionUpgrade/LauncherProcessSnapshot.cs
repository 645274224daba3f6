namespace VersionUpgrade
{
    /// <summary>
    /// One running program as seen by a scan: its pid, image path, creation time in UTC ticks,
    /// window title and name, and whether the tool may close it.
    /// </summary>
    public sealed class LauncherProcessSnapshot
    {
        public int Pid { get; private set; }
        public string ImagePath { get; private set; }
        public long CreationUtcTicks { get; private set; }
        public string Title { get; private set; }
        public string Name { get; private set; }
        public bool CanClose { get; private set; }

        public LauncherProcessSnapshot(int pid, string imagePath, long creationUtcTicks, string title, string name, bool canClose)
        {
            Pid = pid; ImagePath = imagePath; CreationUtcTicks = creationUtcTicks; Title = title; Name = name; CanClose = canClose;
        }
    }
}
