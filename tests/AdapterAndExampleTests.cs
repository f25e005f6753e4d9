/*
 * Checks two things through captured console output: that adapter calls print each call with its
 * arguments, and that the example program, fed scripted input, prints its screens in order. Output
 * swaps Console.Out for a StringWriter, runs the action, and returns what was written.
 */
using System;
using System.IO;
using Xunit;

public class AdapterAndExampleTests
{
    private static string Output(Action run)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            run();
        }
        finally
        {
            // The previous writer is restored in finally, so a throwing run does not leave later
            // tests writing into this StringWriter.
            Console.SetOut(previous);
        }
        return output.ToString();
    }

    [Fact]
    public void AdapterCallsReachThePluginWithTheirArguments()
    {
        var output = Output(() =>
        {
            CMGCAdapter.Init("fid.cfg");
            CMGCAdapter.InitCMGC();
            CMGCAdapter.DoBillingWithUI("001", true, "info");
            CMGCAdapter.SetDialogOrientationMask(2);
            MIXAdapter.InitMIX("mix.cfg");
            MIXAdapter.PreloadMIX("ad1");
            MIXAdapter.ShowMIX("ad1");
            MIXAdapter.DismissMIX();
        });

        // The "AndroidJavaClass: " prefix is stripped and empty lines are dropped, so each
        // remaining line should equal one call as written above.
        Assert.Equal(new[]
        {
            "CMGCAdapter.Init(\"fid.cfg\")", "CMGCAdapter.InitCMGC()", "CMGCAdapter.DoBillingWithUI(\"001\", true, \"info\")",
            "CMGCAdapter.SetDialogOrientationMask(2)", "MIXAdapter.InitMIX(\"mix.cfg\")", "MIXAdapter.PreloadMIX(\"ad1\")",
            "MIXAdapter.ShowMIX(\"ad1\")", "MIXAdapter.DismissMIX()"
        }, output.Replace("AndroidJavaClass: ", "").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void ExamplePrintsTheShopThenTheExitDialogThenHidesItAndEnds()
    {
        // Cleared prefs make the example start as a first run.
        UnityEngine.PlayerPrefs.DeleteAll();
        var input = Console.In;
        Console.SetIn(new StringReader("shop\nesc\nno\n"));
        // With three commands, five pieces mean four screens; piece 0 is text before the first
        // screen, and pieces 2 to 4 follow shop, esc and no.
        var screens = Output(Program.Main).Split("gems: ");
        Console.SetIn(input);

        Assert.Equal(5, screens.Length);
        Assert.Contains("10个宝石 | ￥0.00 | <gem1> | 限购1次 | 无限购 | [buy]", screens[2]);
        Assert.DoesNotContain("[ExitPopup]", screens[2]);
        Assert.Contains("[ExitPopup]\n  确定要退出游戏吗？ | [yes] | [no]", screens[3]);
        Assert.DoesNotContain("[ExitPopup]", screens[4]);
    }
}
