// The parts' tests share one broker with fixed queue names (the JALVERA and direct-server queues), fixed
// exchanges and the fixed ports the code names, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
