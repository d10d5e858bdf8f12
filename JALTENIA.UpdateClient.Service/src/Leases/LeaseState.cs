namespace JALTENIA.UpdateClient.Service.Leases;

/// <summary>
/// Unspecified comes first, so an uninitialized state reads as Unspecified.
/// </summary>
public enum LeaseState
{
  /// <summary>
  /// Default value, unspecified. Lease is in an undefined state, due to internal
  /// error or never updated.
  /// </summary>
  Unspecified,

  /// <summary>
  /// Lease is in the local queue and waiting to be started.
  /// </summary>
  Pending,

  /// <summary>
  /// Lease is being processed by the update service. Can be paused, if queued.
  /// </summary>
  Active,

  /// <summary>
  /// Lease is done, can be successful or failed, check <see cref="LeaseOutcome"/>
  /// </summary>
  Completed,

  /// <summary>
  /// Lease got cancelled, check reason field.
  /// </summary>
  Cancelled,
}

/// <summary>
/// The Completed state's doc points here to tell success from failure. The values are 1, 2 and 4,
/// not consecutive, and Unspecified is the zero default.
/// </summary>
public enum LeaseOutcome
{
  Unspecified = 0,
  Success = 1,
  Failed = 2,
  Cancelled = 4,
}
