/*
 * Drives the desktop program through MainWindowViewModel and its parameter view models, checking a
 * successful and a failed generation, cancelling the folder dialog, refusal for lack of credits
 * and copying notices. StartProgram sets the working directory to the test output folder, then
 * polls until both library statuses contain "loaded", because the processor list and the
 * generators need those libraries. Tests subscribe to MessageRequested and NoticesRequested to
 * capture what the user would otherwise be shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zenvatix.Apps.ConfigToCode.ViewModels;
using Zenvatix.Libs.SimplUtility;

/// <summary>
/// What the program does, through MainWindowViewModel, with the library paths from the tests' App.config.
/// </summary>
public class ProgramTests
{
    private static MainWindowViewModel StartProgram()
    {
        // Setting the directory first means any relative library path resolves against the test
        // output folder.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        MainWindowViewModel program = new MainWindowViewModel();
        // The wait is capped at 20 seconds; if loading takes longer, the test carries on and its
        // later assertions fail.
        SpinWait.SpinUntil(() => program.SymbolLibraryStatus.Contains("loaded") && program.DeviceLibraryStatus.Contains("loaded"), 20000);
        return program;
    }

    [Fact]
    public void GeneratesADemoProgramWithTheChosenGenerator()
    {
        MainWindowViewModel program = StartProgram();
        List<string> messages = new List<string>();
        List<SimplErrorListViewModel> notices = new List<SimplErrorListViewModel>();
        program.MessageRequested += messages.Add;
        program.NoticesRequested += notices.Add;
        Assert.Equal("Crestron libraries loaded 16 devices", program.DeviceLibraryStatus);
        // Generation is refused while no generator is selected.
        Assert.False(program.GenerateCommand.CanExecute());

        TransformerViewModel dali = program.Transformers.Single(t => t.Instance is DinDaliTransformer.DinDaliTransformer);
        program.SelectedTransformer = dali;
        Assert.Equal(new[] { "DIN-DALI-2 to SIMPL Home Builder", "Zenvatix Limited", "1" }, new[] { dali.TransformerName, dali.Publisher, dali.BuildCredits.ToString() });
        // Parameters follow the generator's display order: CSV path, processor list, a string
        // value, then the zip path.
        var csv = Assert.IsType<TransformerFilePathParamViewModel>(program.Parameters[0]);
        var processor = Assert.IsType<TransformerListParamViewModel>(program.Parameters[1]);
        Assert.IsType<TransformerStringParamViewModel>(program.Parameters[2]);
        var zip = Assert.IsType<TransformerFilePathParamViewModel>(program.Parameters[3]);
        // The processor options are the same sorted list that ProcessorHelper.GetProcessors gives.
        Assert.Equal(new[] { "CP3", "CP3N", "MC4" }, processor.Options);

        string dir = Support.NewDir();
        var site = Support.WriteDaliSite(dir);
        csv.FilePath = "";
        // An empty CSV path keeps generation disabled, and setting both file paths enables it.
        Assert.False(program.GenerateCommand.CanExecute());
        csv.FilePath = site.Item1;
        zip.FilePath = site.Item2;
        Assert.True(program.GenerateCommand.CanExecute());

        // A processor that the device library lacks fails the build, and SIMPL's notices open.
        processor.Value = "PRO9";
        // The failed build adds one notices list and leaves Epilogue null.
        program.GenerateCommand.Execute();
        Assert.Contains("Could not create program for processor 'PRO9'", notices.Single().ListItems.Single());
        Assert.Null(program.Epilogue);

        processor.Value = "CP3";
        program.GenerateCommand.Execute();

        string saved = File.ReadAllText(Path.Combine(dir, "site.smw"));
        // The program is saved as site.smw beside the CSV, and four of its lines are expected to
        // use the Light module.
        Assert.Equal(4, saved.Split('\n').Count(l => l.Contains("code=SIMPL Home Light v1.2.usp")));
        Assert.Equal(dali.Epilogue, program.Epilogue);
        Assert.Contains("Info: Program complied.", program.Log);
        Assert.Empty(messages);
        // Only the failed PRO9 run raised notices, so the successful build opens no second list.
        Assert.Single(notices);
    }

    [Fact]
    public void CancellingTheFolderDialogKeepsTheFolder()
    {
        // The path keeps its trailing separator, so the final check shows the value is left
        // exactly as it was.
        string dir = Support.NewDir() + Path.DirectorySeparatorChar;
        TransformerArg arg = new TransformerArg { Name = "Output", ArgType = TransformerArg.SupportedType.DirectoryPath, ArgValue = dir };
        TransformerDirPathParamViewModel folder = new TransformerDirPathParamViewModel(StartProgram(), arg);
        // The timer ticks through the message loop that the modal dialog runs, and after 500 ms it
        // closes every open form, which cancels the dialog.
        System.Windows.Forms.Timer cancel = new System.Windows.Forms.Timer { Interval = 500 };
        cancel.Tick += (s, e) => { foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList()) form.Close(); };
        cancel.Start();

        folder.OpenDirCommand.Execute();

        cancel.Dispose();
        // A cancelled dialog leaves DirPath unchanged.
        Assert.Equal(dir, folder.DirPath);
    }

    [Fact]
    public void RefusesAGeneratorThatNeedsCreditsAndCannotDemo()
    {
        MainWindowViewModel program = StartProgram();
        List<string> messages = new List<string>();
        program.MessageRequested += messages.Add;
        program.SelectedTransformer = program.Transformers.Single(t => t.Instance is BACnetTransformer);
        string csv = Support.WriteBacnetSite(Support.NewDir());
        ((TransformerFilePathParamViewModel)program.Parameters[0]).FilePath = csv;

        // The BACnet generator needs credits and has no demo mode, so it is refused before writing
        // anything: one message, no .smw file and an empty log.
        program.GenerateCommand.Execute();

        Assert.Equal("'BACnet Device Tree Builder' needs 1 credit(s) for each program, and no credits are available.", messages.Single());
        Assert.False(File.Exists(Path.ChangeExtension(csv, ".smw")));
        Assert.Empty(program.Log);
    }

    [Fact]
    public void CopyPutsTheNoticesOnTheClipboard()
    {
        SimplUtility util = new SimplUtility(null);
        // A parent of 0 records a local error (see SimplUtilityTests), and the view is expected to
        // list two entries after these two calls.
        util.AddLogic(new Manifest(), 0, null, null, null);
        util.AddLogic(new Manifest(), 4, null, null, null);
        SimplErrorListViewModel notices = new SimplErrorListViewModel(util);

        notices.CopyCommand.Execute();

        Assert.Equal("SIMPL Engine Notices", notices.ListTitle);
        // The clipboard holds GetErrors joined with Environment.NewLine.
        Assert.Equal(string.Join(Environment.NewLine, util.GetErrors()), System.Windows.Forms.Clipboard.GetText());
        Assert.Equal(2, notices.ListItems.Count);
    }
}
