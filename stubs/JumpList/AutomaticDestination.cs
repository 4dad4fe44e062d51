// Stand-in for the jump-list reader library (not served): reads an application's recent-file
// list from a file. Here that file holds one full path a line, the most recent first.
namespace JumpList.Automatic;

public class AutomaticDestination
{
    public AutomaticDestination(string sourceFile)
    {
        SourceFile = sourceFile;
        RecentFiles = File.ReadAllLines(sourceFile).Where(line => line.Trim().Length > 0).ToArray();
    }

    public string SourceFile { get; }

    public IReadOnlyList<string> RecentFiles { get; }
}
