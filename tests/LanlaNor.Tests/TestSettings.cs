using Xunit;

// The program's forms share one WinForms message loop and one Application.StartupPath: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
