// Every `service run` holds one machine-wide mutex, so the tests that start the service run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
