/*
 * The test starts the built player program as a separate `dotnet` process, sends it
 * newline-separated commands on standard input and checks its standard output. Environment
 * variables give it a new temporary data folder and an API address.
 */
using System.Diagnostics;
using DurakRoyale.Player;
using Xunit;

namespace DurakRoyale.Tests;

public class StartTests
{
    [Fact]
    public void PlayerStartsOnTheSignInScreenAndObeysTypedCommands()
    {
        string data = Directory.CreateTempSubdirectory("durak-player-").FullName;
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(Session).Assembly.Location + "\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // An empty temp folder gives a fresh profile, which is why the offline menu shows 1,000
        // coins.
        start.Environment["DURAK_DATA_PATH"] = data;
        start.Environment["DURAK_API_URL"] = "http://127.0.0.1:9";
        using Process player = Process.Start(start);
        // A username with no password makes SIGN IN show the prompt. The waits let each screen
        // settle before `show`, and QUIT GAME ends the process.
        player.StandardInput.Write("show\ntype Username alice\nclick SIGN IN\nwait 0.3\nshow\nclick PLAY OFFLINE\nwait 0.3\nshow\nclick QUIT GAME\n");
        player.StandardInput.Flush();
        // Output is read only after the process exits, within a 60 s limit.
        Assert.True(player.WaitForExit(60000), "the player did not end after QUIT GAME");
        string output = player.StandardOutput.ReadToEnd();

        Assert.Contains("button [SIGN IN]", output);
        Assert.Contains("field Username: \"alice\"", output);
        Assert.Contains("Enter your username and password", output);
        Assert.Contains("button [PLAY AGAINST AI]", output);
        Assert.Contains("COINS 1,000", output);
    }
}
