// GDI+ under Mono loses pixels now and then when several threads draw at once, so the test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
