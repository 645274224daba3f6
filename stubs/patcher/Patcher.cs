// Stand-in for the upgrade patch's program: copies the Data files that lie beside it into the game
// folder, which is its first argument or else the folder that the helper saved last, and exits 0.
// With no game folder it exits 2.
using System;
using System.IO;

static class Patcher
{
    static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : null;
        string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DormeRix", "PlayerGuide", "last-folder.txt");
        if (folder == null && File.Exists(saved)) folder = File.ReadAllText(saved).Trim();
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            Console.Error.WriteLine("Patcher: no game folder given or saved.");
            return 2;
        }
        string here = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string file in Directory.GetFiles(Path.Combine(here, "Data"), "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(folder, file.Substring(here.Length));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
        Console.WriteLine("Patcher: updated " + folder);
        return 0;
    }
}
