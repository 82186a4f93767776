using Xunit;

// The tests share one database, the process's environment (OBLEBEX_APP, OBLEBEX_DOCUMENTS) and the
// window thread, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
