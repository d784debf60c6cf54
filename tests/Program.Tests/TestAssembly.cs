using Xunit;

// The programs' metric and log handlers share process-wide state (log4net's metricsLogger, static settings):
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
