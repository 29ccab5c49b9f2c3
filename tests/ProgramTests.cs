using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Dorrevio.Service.AtomHopper.Tests
{
  /// <summary>
  /// The built program run as a process, with HOME in a folder of its own.
  /// </summary>
  public class ProgramTests
  {
    private readonly string _home = Cbu.TempDir();

    public ProgramTests()
    {
      Cbu.Reset();
    }

    private Process Start(string args)
    {
      ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "atomhopper.dll") + " " + args)
      {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      start.Environment["HOME"] = _home;
      return Process.Start(start);
    }

    /// <summary>Runs to the end (a minute at most) with the given answer on stdin; returns the exit code and all it printed.</summary>
    private (int Code, string Output) Run(string args, string answer = "")
    {
      using (Process process = Start(args))
      {
        if (answer != null) process.StandardInput.WriteLine(answer); // else it waits at the prompt
        Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60000)) process.Kill(true); // a hung run fails, not the whole test run
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
      }
    }

    [Fact]
    public void OptionsAreCheckedBeforeAnythingRuns()
    {
      var help = Run("--help");
      Assert.Equal((0, true), (help.Code, help.Output.Contains("--from-directory")));
      var unknown = Run("--bogus");
      Assert.Equal((1, true), (unknown.Code, unknown.Output.Contains("'bogus' is unknown")));
      var conflict = Run("--dryrun --force");
      Assert.Equal((1, true), (conflict.Code, conflict.Output.Contains("Conflicting options")));
      var noConf = Run("--conf /nonexistent/atomhopper.yaml");
      Assert.Equal((1, true), (noConf.Code, noConf.Output.Contains("Config file not found")));
      var noDir = Run("-F /nonexistent/feeds");
      Assert.Equal((1, true), (noDir.Code, noDir.Output.Contains("Feeds Directory not found")));
    }

    [Fact]
    public void AWrongMachineAgentPasswordStopsTheRun()
    {
      string before = Cbu.Snapshot();
      var run = Run($"--force -F {Cbu.Feeds} --conf {Cbu.WriteSettings(_home, password: "wrong")}");
      Assert.Equal((1, true), (run.Code, run.Output.Contains("Failed to authenticate as user atomhopper-agent")));
      Assert.Equal(before, Cbu.Snapshot());
    }

    [Fact]
    public void InteractiveRunsAskFirstAndForcedRunsDoNot()
    {
      string args = $"-F {_home} --conf {Cbu.WriteSettings(_home)}";
      var refused = Run(args, "n");
      Assert.Equal(1, refused.Code);
      Assert.Contains("All feeds will be fetched to update CBU DB. Continue ?", refused.Output);
      Assert.Contains("User didn't confirm; aborting", refused.Output);
      var forced = Run("--force " + args);
      Assert.Equal((0, false), (forced.Code, forced.Output.Contains("Continue ?")));
    }

    [Fact]
    public void ASecondInstanceIsRefusedWhileTheFirstRuns()
    {
      string args = $"-F {_home} --conf {Cbu.WriteSettings(_home)}";
      using (Process first = Start(args))
      {
        Thread.Sleep(3000); // the first holds the lock, waiting at its prompt
        var second = Run(args, null);
        Assert.Equal((1, true), (second.Code, second.Output.Contains("Another instance of atomhopper is already running")));
        first.StandardInput.WriteLine("n");
        first.WaitForExit();
      }
      using (Process third = Start(args))
      {
        Thread.Sleep(3000);
        Assert.False(third.HasExited); // not refused: waiting at its prompt
        third.StandardInput.WriteLine("n");
        third.WaitForExit();
      }
    }
  }
}
