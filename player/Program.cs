using DurakRoyale.Player;

// The Unity player's part: loads the scene, runs frames in real time and reads one command a line.
var session = new Session(realTime: true);
var lines = new System.Collections.Concurrent.BlockingCollection<string>();
var reader = new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true };
reader.Start();
Console.WriteLine("Durak Royale is running. Commands: show, click LABEL, type FIELD TEXT, slide NAME VALUE, key enter|space|t|r, swipe CARD, wait SECONDS, quit");

while (!session.Quit)
{
    if (lines.TryTake(out string command, 16))
    {
        string output = session.Execute(command);
        if (output.Length > 0) Console.WriteLine(output);
    }
    else if (lines.IsCompleted) break;
    session.Frame();
}
