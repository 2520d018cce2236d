// The tests share Form1's static state, the working folder and the files beside the exe.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
