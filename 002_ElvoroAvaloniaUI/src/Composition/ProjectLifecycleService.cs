/*
 * Switches the application between project scopes so that exactly one scope is live at a time, and
 * runs closes, saves, Save As, export and disposal through the same single-entry gate. Gated
 * operations call BeginOperation, which cancels the previous operation's token and assigns a newer
 * generation number. After every await, an operation re-checks IsCurrent and returns Superseded
 * once a newer operation or a disposal request has appeared. Switches follow a fixed order:
 * prepare the outgoing scope, create and check a candidate, drain the outgoing autosave,
 * optionally prove it durable, then hand activity over in ApplyTransition, which rolls back on
 * failure. Production entry points build candidates through the attached scope factory and SQLite
 * store coordinator, and they keep save health and backup outcomes current for the UI through
 * events.
 */
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.Persistence.ReadableExport;
using Elvoro.Persistence.Sqlite;
using Elvoro.Persistence.Sqlite.Backups;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>Coordinates switches between complete, inert project scopes.</summary>
public sealed class ProjectLifecycleService : IAsyncDisposable
{
	/// <summary>
	/// Pairs an operation's generation number with its own linked cancellation source. EndOperation
	/// disposes the source when the operation finishes.
	/// </summary>
	private sealed record Operation(long Generation, CancellationTokenSource Cancellation)
	{
		internal CancellationToken Token => Cancellation.Token;
	}

	/// <summary>
	/// Default controller, used when the constructor receives none. It forwards activation,
	/// deactivation and disposal straight to the scope's own methods.
	/// </summary>
	private sealed class DirectProjectScopeController : IProjectScopeController
	{
		internal static DirectProjectScopeController Instance { get; } = new();

		public void Activate(ProjectScope scope) => scope.Activate();
		public void Deactivate(ProjectScope scope) => scope.Deactivate();
		public void Dispose(ProjectScope scope) => scope.Dispose();
	}

	/// <summary>
	/// Host behind the public constructor. It stages installations whose Apply, Commit, Rollback
	/// and Dispose do nothing, so a switch then changes only scope activity and the recorded active
	/// scope.
	/// </summary>
	private sealed class NullProjectScopeHost : IProjectScopeHost
	{
		internal static NullProjectScopeHost Instance { get; } = new();

		public IProjectScopeInstallation Stage(ProjectScope candidate) => new NullInstallation();

		private sealed class NullInstallation : IProjectScopeInstallation
		{
			public void Apply() { }
			public void Commit() { }
			public void Rollback() { }
			public void Dispose() { }
		}
	}

	private readonly IProjectScopeHost _host;
	private readonly IProjectScopeController _scopeController;
	/// <summary>
	/// Guards _activeScope, _latestOperationCancellation, _latestGeneration, both dispose flags and
	/// _disposeTask. It is held only for short reads and writes, never across an await.
	/// </summary>
	private readonly object _operationSync = new();
	/// <summary>
	/// Capacity-one semaphore: only one switch, close, active command or disposal drain runs its
	/// body at a time. Later callers wait here, and the linked token lets BeginOperation pull an
	/// older waiter out of the queue.
	/// </summary>
	private readonly SemaphoreSlim _transitionGate = new(1, 1);
	/// <summary>
	/// Recorded at construction. AssertUiThread requires each orchestrating call to run on this
	/// same thread and also on the Avalonia UI thread.
	/// </summary>
	private readonly int _ownerThreadId;
	private ProjectScope? _activeScope;
	/// <summary>
	/// Source of the newest admitted operation. BeginOperation cancels it when a newer operation
	/// starts, and DisposeAsync cancels it on shutdown. EndOperation clears it only while it still
	/// belongs to the ending operation.
	/// </summary>
	private CancellationTokenSource? _latestOperationCancellation;
	/// <summary>
	/// Set synchronously by DisposeAsync. From then on BeginOperation refuses new work and
	/// IsCurrent reports every running operation as stale.
	/// </summary>
	private bool _disposeRequested;
	/// <summary>
	/// Set by the drain once it holds the gate, so the teardown body runs at most once.
	/// </summary>
	private bool _disposed;
	/// <summary>
	/// Shared completion returned to every DisposeAsync caller after the first.
	/// </summary>
	private Task? _disposeTask;
	/// <summary>
	/// Increases with each admitted operation. For example, a switch admitted as 5 becomes stale
	/// the moment a close is admitted as 6, because IsCurrent(5) then compares against 6.
	/// </summary>
	private long _latestGeneration;
	/// <summary>
	/// Close or switch save-decision state machine, driven by PrepareOutgoingAsync and read by
	/// TransitionState and CanCloseImmediately.
	/// </summary>
	private readonly ProjectTransitionTransaction _projectTransition = new();
	/// <summary>
	/// Both production collaborators stay null until AttachProductionServices runs. Until then,
	/// RequireFactory and RequireStoreCoordinator throw, so none of the production helpers work.
	/// </summary>
	private ProjectScopeFactory? _projectScopeFactory;
	private SqliteProjectStoreCoordinator? _sqliteStoreCoordinator;
	/// <summary>
	/// Starts as the no-op logger, so logging calls need no null check before CreateProduction or
	/// AttachProductionServices supplies a real one.
	/// </summary>
	private ILogger<ProjectLifecycleService> _productionLog = Microsoft.Extensions.Logging.Abstractions.NullLogger<ProjectLifecycleService>.Instance;
	/// <summary>
	/// The last scope and failure signature that ShouldLogAutosaveFailure recorded. The scope is
	/// held weakly so remembering it does not keep a retired scope in memory.
	/// </summary>
	private WeakReference<ProjectScope>? _autosaveFailureLoggedScope;
	private string? _autosaveFailureLoggedSignature;
	/// <summary>
	/// Changed only through SetSaveHealth, which raises SaveHealthChanged when the value differs.
	/// </summary>
	private ProjectSaveHealth _saveHealth;
	/// <summary>
	/// Keeps the store coordinator's event handlers from being subscribed twice when
	/// AttachProductionServices runs more than once.
	/// </summary>
	private bool _storeEventsAttached;
	/// <summary>
	/// Upper bound for the optional close backup. When it elapses, the backup is cancelled and only
	/// logged, and the close still proceeds.
	/// </summary>
	private static readonly TimeSpan OptionalCloseBackupTimeout = TimeSpan.FromSeconds(30);
	/// <summary>
	/// Floor for the raw recovery copy. A 500 ms flush timeout gives the copy 2 s, while a 5 s
	/// timeout gives it 5 s.
	/// </summary>
	private static readonly TimeSpan MinimumRecoveryCopyTimeout = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Directory where TryEmergencyFlush writes its raw side-copy when the normal save does not
	/// commit.
	/// </summary>
	internal string EmergencyRecoveryDirectory { get; set; } = Path.Combine(AppLogging.RootDirectory, "emergency");

	/// <summary>Creates the lifecycle with no installed project surfaces.</summary>
	public ProjectLifecycleService(ProjectScope initialScope)
		: this(initialScope, NullProjectScopeHost.Instance)
	{
	}

	/// <summary>Creates a lifecycle that owns scope activity but leaves installation to the host.</summary>
	internal ProjectLifecycleService(
		ProjectScope initialScope,
		IProjectScopeHost host,
		IProjectScopeController? scopeController = null)
	{
		// The thread id is captured before the first AssertUiThread call, so the constructor
		// itself must already run on the UI thread for that check to pass.
		_ownerThreadId = Environment.CurrentManagedThreadId;
		AssertUiThread();
		ArgumentNullException.ThrowIfNull(initialScope);
		_host = host ?? throw new ArgumentNullException(nameof(host));
		_scopeController = scopeController ?? DirectProjectScopeController.Instance;
		// A scope its creator already activated is adopted as is. An inactive one is activated
		// through the controller, so the lifecycle always starts with a live active scope.
		if (!initialScope.IsActivated)
			_scopeController.Activate(initialScope);
		_activeScope = initialScope;
	}

	/// <summary>Invoked for non-fatal deactivate, dispose, or cleanup failures.</summary>
	public event Action<Exception>? CleanupFailed;

	/// <summary>The logically active project scope after all completed transitions.</summary>
	public ProjectScope? ActiveScope
	{
		// Reading under the lock keeps the result coherent with the writes made in
		// ApplyTransition, CloseAsync and the disposal drain.
		get { lock (_operationSync) return _activeScope; }
	}

	/// <summary>
	/// Prepares the old project, creates a candidate, validates it, then atomically exchanges
	/// activity.
	/// </summary>
	public Task<ProjectLifecycleTransitionStatus> SwitchAsync(
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<CancellationToken, Task<ProjectScope>> createCandidate,
		Func<ProjectScope, CancellationToken, Task<bool>>? validateCandidate = null,
		CancellationToken cancellationToken = default)
	{
		// No staging delegate is passed, so SwitchCoreAsync stages through _host. No finalize step
		// runs on the outgoing scope.
		return SwitchCoreAsync(
			prepareCurrent,
			createCandidate,
			validateCandidate,
			cancellationToken,
			stageCandidate: null,
			finalizeCurrent: null);
	}

	/// <summary>
	/// Prepares only collaborators that reference the candidate after it is active but before
	/// their consumers attach. Every required candidate is therefore fully ready before any
	/// surface becomes visible. Validation occurs after stage-before-apply, so it may query the
	/// installed immutable surfaces and may fail or supersede the operation before any
	/// presentation transfer.
	/// </summary>
	internal Task<ProjectLifecycleTransitionStatus> SwitchWithInstallationAsync(
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<CancellationToken, Task<ProjectScope>> createCandidate,
		Func<ProjectScope, IProjectScopeInstallation> stageCandidate,
		Func<ProjectScope, CancellationToken, Task<bool>>? validateCandidate = null,
		CancellationToken cancellationToken = default,
		Func<ProjectScope, CancellationToken, Task<bool>>? finalizeCurrent = null)
	{
		// A null staging delegate throws here, before any operation is admitted. finalizeCurrent
		// remains optional.
		return SwitchCoreAsync(
			prepareCurrent,
			createCandidate,
			validateCandidate,
			cancellationToken,
			stageCandidate ?? throw new ArgumentNullException(nameof(stageCandidate)),
			finalizeCurrent);
	}

	/// <summary>
	/// Results map as follows: false from prepareCurrent or finalizeCurrent gives Cancelled, and
	/// false from validateCandidate gives Rejected. A newer operation or a disposal request gives
	/// Superseded. Exceptions other than this operation's own cancellation propagate after the
	/// finally block has cleaned up.
	/// </summary>
	private async Task<ProjectLifecycleTransitionStatus> SwitchCoreAsync(
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<CancellationToken, Task<ProjectScope>> createCandidate,
		Func<ProjectScope, CancellationToken, Task<bool>>? validateCandidate,
		CancellationToken cancellationToken,
		Func<ProjectScope, IProjectScopeInstallation>? stageCandidate,
		Func<ProjectScope, CancellationToken, Task<bool>>? finalizeCurrent = null)
	{
		AssertUiThread();
		ArgumentNullException.ThrowIfNull(prepareCurrent);
		ArgumentNullException.ThrowIfNull(createCandidate);

		// Admission throws ObjectDisposedException once disposal has been requested. It also
		// cancels the previous operation before this one waits on the gate.
		var operation = BeginOperation(cancellationToken);
		// Release is owed only after a successful wait. Releasing a semaphore with maximum count
		// one without having entered it would throw SemaphoreFullException.
		var gateEntered = false;
		// The candidate and its installation belong to this method until ApplyTransition takes
		// them. Afterwards they are nulled, so the finally block disposes only what is still owned
		// here.
		ProjectScope? candidate = null;
		ProjectScope? outgoing = null;
		IProjectScopeInstallation? installation = null;
		var transitionApplied = false;
		// Records whether autosave was running before this switch paused it. The finally block
		// resumes autosave only in that case.
		var outgoingAutosaveWasActive = false;
		try
		{
			try
			{
				await _transitionGate.WaitAsync(operation.Token);
				gateEntered = true;
				AssertUiThread();
				// A newer operation was admitted while this one waited for the gate.
				if (!IsCurrent(operation.Generation))
					return ProjectLifecycleTransitionStatus.Superseded;

				var current = ActiveScope
					?? throw new InvalidOperationException("A project switch cannot run after the active scope has closed.");
				outgoing = current;
				outgoingAutosaveWasActive = current.AutoSave.Lifecycle == SaveSchedulerLifecycle.Active;
				if (!await prepareCurrent(current, operation.Token))
					return ProjectLifecycleTransitionStatus.Cancelled;
				AssertUiThread();
				if (!IsCurrent(operation.Generation))
					return ProjectLifecycleTransitionStatus.Superseded;

				candidate = await createCandidate(operation.Token)
					?? throw new InvalidOperationException("The project scope factory returned no candidate.");
				AssertUiThread();
				// Returning the live scope as the candidate is refused. Clearing candidate before
				// throwing keeps DisposeCandidate in the finally block from retiring the active
				// scope.
				if (ReferenceEquals(candidate, current))
				{
					candidate = null;
					throw new InvalidOperationException("A project switch candidate cannot be the active scope.");
				}
				// Throws for a disposed, activated or autosave-running candidate, or one without a
				// concrete mutation hub. candidate is still set, so the finally block disposes it.
				ValidateCandidateBoundary(candidate);
				if (!IsCurrent(operation.Generation))
					return ProjectLifecycleTransitionStatus.Superseded;
				if (validateCandidate is not null && !await validateCandidate(candidate, operation.Token))
					return ProjectLifecycleTransitionStatus.Rejected;
				AssertUiThread();
				if (!IsCurrent(operation.Generation))
					return ProjectLifecycleTransitionStatus.Superseded;

				// Pending autosave writes on the outgoing scope finish before it is finalized or
				// replaced.
				await current.SuspendAutosaveAndDrainAsync();
				AssertUiThread();
				operation.Token.ThrowIfCancellationRequested();
				// Besides staleness, this detects a disposal or other path that changed the active
				// scope while the drain was running.
				if (!IsCurrent(operation.Generation) || !ReferenceEquals(ActiveScope, current))
					return ProjectLifecycleTransitionStatus.Superseded;
				// For production callers this is EnsureOutgoingDurableAsync. A false result means
				// the outgoing scope could not be shown durable, so the switch is Cancelled and
				// the finally block resumes its autosave.
				if (finalizeCurrent is not null && !await finalizeCurrent(current, operation.Token))
					return ProjectLifecycleTransitionStatus.Cancelled;
				AssertUiThread();
				operation.Token.ThrowIfCancellationRequested();
				if (!IsCurrent(operation.Generation) || !ReferenceEquals(ActiveScope, current))
					return ProjectLifecycleTransitionStatus.Superseded;

				// Only the SwitchAsync path leaves stageCandidate null and stages through the
				// host.
				var stagedInstallation = stageCandidate is null
					? _host.Stage(candidate)
					: stageCandidate(candidate);
				// A null staging result throws here; candidate is still owned, so the finally
				// block disposes it.
				if (stagedInstallation is null)
					throw new InvalidOperationException("The project host returned no staged installation.");
				installation = stagedInstallation;
				// If ApplyTransition throws, candidate and installation stay set, so the finally
				// block deactivates and disposes the candidate and disposes the installation.
				// After a successful return, nulling them stops that cleanup from touching the
				// now-active scope.
				ApplyTransition(current, candidate, installation);
				candidate = null;
				installation = null;
				transitionApplied = true;
				return ProjectLifecycleTransitionStatus.Applied;
			}
			catch (OperationCanceledException) when (operation.Token.IsCancellationRequested)
			{
				return IsCurrent(operation.Generation)
					? ProjectLifecycleTransitionStatus.Cancelled
					: ProjectLifecycleTransitionStatus.Superseded;
			}
		}
		finally
		{
			// Resumes autosave on an outgoing scope left live by a failed, cancelled or superseded
			// switch, but only if it was running before and the scope is still undisposed,
			// activated and not quarantined.
			if (!transitionApplied
				&& outgoingAutosaveWasActive && outgoing is not null
				&& !outgoing.IsDisposed && outgoing.IsActivated && !outgoing.IsQuarantined)
				TryResumeAutosave(outgoing);
			DisposeCandidate(candidate);
			if (installation is not null)
				DisposeInstallation(installation);
			// Nested so EndOperation still runs and disposes the linked source even if Release
			// throws.
			try
			{
				if (gateEntered)
					_transitionGate.Release();
			}
			finally
			{
				EndOperation(operation);
			}
		}
	}

	/// <summary>Suspends the active scope, retires it, and deliberately leaves no active scope.</summary>
	public async Task<ProjectLifecycleTransitionStatus> CloseAsync(
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		CancellationToken cancellationToken = default,
		Func<ProjectScope, CancellationToken, Task<bool>>? finalizeCurrent = null)
	{
		// Same admission, prepare, drain and finalize sequence as a switch, but with no candidate.
		// Success leaves ActiveScope null, so any later switch or close throws
		// InvalidOperationException.
		AssertUiThread();
		ArgumentNullException.ThrowIfNull(prepareCurrent);

		var operation = BeginOperation(cancellationToken);
		var gateEntered = false;
		var transitionApplied = false;
		var outgoingAutosaveWasActive = false;
		ProjectScope? currentForFallback = null;
		try
		{
			await _transitionGate.WaitAsync(operation.Token);
			gateEntered = true;
			AssertUiThread();
			if (!IsCurrent(operation.Generation))
				return ProjectLifecycleTransitionStatus.Superseded;

			var current = ActiveScope
				?? throw new InvalidOperationException("A project cannot close after the active scope has closed.");
			currentForFallback = current;
			outgoingAutosaveWasActive = current.AutoSave.Lifecycle == SaveSchedulerLifecycle.Active;
			if (!await prepareCurrent(current, operation.Token))
				return ProjectLifecycleTransitionStatus.Cancelled;
			AssertUiThread();
			if (!IsCurrent(operation.Generation))
				return ProjectLifecycleTransitionStatus.Superseded;

			await current.SuspendAutosaveAndDrainAsync();
			AssertUiThread();
			operation.Token.ThrowIfCancellationRequested();
			if (!IsCurrent(operation.Generation) || !ReferenceEquals(ActiveScope, current))
				return ProjectLifecycleTransitionStatus.Superseded;
			if (finalizeCurrent is not null && !await finalizeCurrent(current, operation.Token))
				return ProjectLifecycleTransitionStatus.Cancelled;
			AssertUiThread();
			operation.Token.ThrowIfCancellationRequested();
			if (!IsCurrent(operation.Generation) || !ReferenceEquals(ActiveScope, current))
				return ProjectLifecycleTransitionStatus.Superseded;

			// If Deactivate throws, transitionApplied stays false. The finally block then resumes
			// autosave only if the scope still reports itself activated.
			_scopeController.Deactivate(current);
			object localizedOperationSync = _operationSync;
			var localizedStateLockTaken = false;
			try
			{
				// Monitor.Enter with a lock-taken flag, paired with the conditional Exit, behaves
				// like a lock statement.
				System.Threading.Monitor.Enter(localizedOperationSync, ref localizedStateLockTaken);
				_activeScope = null;
			}
			finally
			{
				if (localizedStateLockTaken) System.Threading.Monitor.Exit(localizedOperationSync);
			}
			// Marked applied before disposal, so the finally block never resumes autosave on the
			// retired scope. Dispose failures go to CleanupFailed and do not fail the close.
			transitionApplied = true;
			DisposeRetiredScope(current);
			return ProjectLifecycleTransitionStatus.Applied;
		}
		catch (OperationCanceledException) when (operation.Token.IsCancellationRequested)
		{
			return IsCurrent(operation.Generation)
				? ProjectLifecycleTransitionStatus.Cancelled
				: ProjectLifecycleTransitionStatus.Superseded;
		}
		finally
		{
			if (!transitionApplied && outgoingAutosaveWasActive
				&& currentForFallback is not null
				&& !currentForFallback.IsDisposed
				&& currentForFallback.IsActivated
				&& !currentForFallback.IsQuarantined)
				TryResumeAutosave(currentForFallback);
			try
			{
				if (gateEntered)
					_transitionGate.Release();
			}
			finally
			{
				EndOperation(operation);
			}
		}
	}

	/// <summary>
	/// Permanently retires operation publication and waits for every admitted lifecycle
	/// operation to finish. An in-flight asynchronous install may still decide to apply;
	/// disposal then observes and tears down its resulting scope. Repeated calls share the
	/// same drain and complete only after teardown is finished.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		// The first call marks disposal requested, captures the newest cancellation source and
		// publishes the completion task, all under the lock. A concurrent second call therefore
		// finds _disposeTask and returns the same task.
		AssertUiThread();
		TaskCompletionSource? observer = null;
		CancellationTokenSource? cancellation = null;
		Task drainAndDispose;
		lock (_operationSync)
		{
			if (_disposeTask is not null)
				return new ValueTask(_disposeTask);
			_disposeRequested = true;
			cancellation = _latestOperationCancellation;
			// RunContinuationsAsynchronously keeps awaiters' continuations from running inline
			// inside TrySetResult or TrySetException.
			observer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			_disposeTask = observer.Task;
			drainAndDispose = _disposeTask;
		}
		// Not awaited here. CompleteDisposalAsync turns every exception into a faulted completion,
		// so failures surface through the returned task.
		_ = CompleteDisposalAsync(cancellation, observer);
		return new ValueTask(drainAndDispose);
	}

	private async Task CompleteDisposalAsync(CancellationTokenSource? cancellation, TaskCompletionSource completion)
	{
		try
		{
			await DrainAndDisposeAsync(cancellation);
			completion.TrySetResult();
		}
		catch (Exception exception)
		{
			completion.TrySetException(exception);
		}
	}

	private async Task DrainAndDisposeAsync(CancellationTokenSource? cancellation)
	{
		// Quit requested cancellation makes close-save waits return promptly. The normal drain then
		// lets the save's own atomic outcome commit (or fail) before the scope is retired; it must
		// not merely finish detaching, because a running SQLite save cannot honor cancellation.
		cancellation?.Cancel();
		// No token is passed, so the drain waits behind any running operation and only then tears
		// down the scope that operation left active.
		await _transitionGate.WaitAsync();
		try
		{
			AssertUiThread();
			ProjectScope? scope;
			lock (_operationSync)
			{
				// A second drain, or one arriving after teardown, returns without touching scopes.
				if (_disposed)
					return;
				_disposed = true;
				scope = _activeScope;
				_activeScope = null;
			}
			if (scope is not null)
			{
				Exception? deactivationFailure = null;
				// Only a still-activated scope is deactivated. A deactivation failure does not
				// stop disposal; it is rethrown afterwards inside an AggregateException that
				// faults the dispose task.
				if (scope.IsActivated)
				{
					try
					{
						_scopeController.Deactivate(scope);
					}
					catch (Exception exception)
					{
						deactivationFailure = exception;
					}
				}
				DisposeRetiredScope(scope);
				if (deactivationFailure is not null)
					throw new AggregateException("Project lifecycle disposal detached incompletely.", deactivationFailure);
			}
		}
		finally
		{
			_transitionGate.Release();
		}
	}

	/// <summary>
	/// Runs in a fixed order: deactivate the old scope, activate the candidate, apply the
	/// installation, publish the candidate as active, then commit. Each flag records a completed
	/// step, so the catch block undoes only what actually happened.
	/// </summary>
	private void ApplyTransition(
		ProjectScope current,
		ProjectScope candidate,
		IProjectScopeInstallation installation)
	{
		var oldDeactivated = false;
		var candidateActivated = false;
		var transferApplied = false;
		try
		{
			_scopeController.Deactivate(current);
			oldDeactivated = true;
			_scopeController.Activate(candidate);
			candidateActivated = true;
			installation.Apply();
			object localizedOperationSync = _operationSync;
			var localizedStateLockTaken = false;
			try
			{
				System.Threading.Monitor.Enter(localizedOperationSync, ref localizedStateLockTaken);
				// A disposal request arriving mid-switch throws here, so rollback reactivates the
				// old scope and the disposal drain retires that scope rather than the candidate.
				if (_disposed || _disposeRequested)
					throw new ObjectDisposedException(nameof(ProjectLifecycleService));
				_activeScope = candidate;
				transferApplied = true;
			}
			finally
			{
				if (localizedStateLockTaken) System.Threading.Monitor.Exit(localizedOperationSync);
			}
			installation.Commit();
		}
		catch (Exception primaryException)
		{
			// The candidate was already published, meaning Commit failed, so the old scope is
			// recorded as active again.
			if (transferApplied)
			{
				object localizedOperationSync = _operationSync;
				var localizedStateLockTaken = false;
				try
				{
					System.Threading.Monitor.Enter(localizedOperationSync, ref localizedStateLockTaken);
					_activeScope = current;
				}
				finally
				{
					if (localizedStateLockTaken) System.Threading.Monitor.Exit(localizedOperationSync);
				}
			}
			var recoveryFailures = new List<Exception>();
			// Each recovery step runs through CaptureRecovery, so one failed step does not stop
			// the ones after it. Reactivating the old scope is always attempted.
			if (candidateActivated) CaptureRecovery(installation.Rollback, recoveryFailures);
			if (oldDeactivated) CaptureRecovery(() => _scopeController.Deactivate(candidate), recoveryFailures);
			CaptureRecovery(() => _scopeController.Activate(current), recoveryFailures);
			// If any recovery step failed, the old scope is disposed and no scope stays active.
			// For example, a throwing Commit followed by a throwing Activate(current) surfaces as
			// an AggregateException holding both, with the Commit failure first.
			if (recoveryFailures.Count > 0)
			{
				DisposeRetiredScope(current);
				object localizedOperationSync = _operationSync;
				var localizedStateLockTaken = false;
				try
				{
					System.Threading.Monitor.Enter(localizedOperationSync, ref localizedStateLockTaken);
					_activeScope = null;
				}
				finally
				{
					if (localizedStateLockTaken) System.Threading.Monitor.Exit(localizedOperationSync);
				}
				recoveryFailures.Insert(0, primaryException);
				throw new AggregateException("Project transition failed and rollback was incomplete.", recoveryFailures);
			}
			// With a clean rollback, the original exception is rethrown and the old scope is
			// active again.
			throw;
		}

		// Success path: the retired old scope and the spent installation are disposed, and any
		// failure in either goes to CleanupFailed.
		DisposeRetiredScope(current);
		DisposeInstallation(installation);
	}

	/// <summary>
	/// Runs one recovery step and records its exception instead of throwing, so the caller can
	/// attempt every step.
	/// </summary>
	private static void CaptureRecovery(Action recovery, ICollection<Exception> failures)
	{
		try
		{
			recovery();
		}
		catch (Exception exception)
		{
			failures.Add(exception);
		}
	}

	private static void ValidateCandidateBoundary(ProjectScope candidate)
	{
		if (candidate.IsDisposed)
			throw new InvalidOperationException("A disposed project scope cannot be installed.");
		if (candidate.IsActivated)
			throw new InvalidOperationException("A project scope candidate must remain inactive until installation.");
		if (candidate.AutoSave.Lifecycle != SaveSchedulerLifecycle.Suspended)
			throw new InvalidOperationException("A project scope candidate must have inert autosave.");
		// The type test requires the concrete hub type and also rejects a null hub.
		if (candidate.Project.MutationEvents is not MutationEvents)
			throw new InvalidOperationException("A project scope candidate must own a concrete mutation hub.");
	}

	/// <summary>
	/// Disposal failures are reported through CleanupFailed rather than thrown, so a committed or
	/// rolled-back transition keeps its outcome.
	/// </summary>
	private void DisposeInstallation(IProjectScopeInstallation installation)
	{
		try
		{
			installation.Dispose();
		}
		catch (Exception exception)
		{
			ReportCleanupFailure(exception);
		}
	}

	/// <summary>
	/// A switch can be superseded while its outgoing scope is draining autosave. The
	/// lifecycle retains the one physical outgoing scope on completion and on every error.
	/// This restores only scopes that are still logically active; application Quit/Open
	/// ownership then decides when a retained active project should be retired. A scope
	/// already installed as the lifecycle's active scope is left untouched, because its
	/// currently active completion path owns that drain.
	/// </summary>
	private void TryResumeAutosave(ProjectScope scope)
	{
		try
		{
			scope.ResumeAutosave();
		}
		catch (Exception exception)
		{
			ReportCleanupFailure(exception);
		}
	}

	/// <summary>
	/// Same reporting pattern as DisposeInstallation, applied to disposing a scope through the
	/// controller.
	/// </summary>
	private void DisposeRetiredScope(ProjectScope scope)
	{
		try
		{
			_scopeController.Dispose(scope);
		}
		catch (Exception exception)
		{
			ReportCleanupFailure(exception);
		}
	}

	/// <summary>
	/// Both throwing subscribers and the absence of any subscriber end here without an exception.
	/// With no subscriber, the failure is simply discarded.
	/// </summary>
	private void ReportCleanupFailure(Exception exception)
	{
		try
		{
			CleanupFailed?.Invoke(exception);
		}
		catch
		{
			// Cleanup reporting is advisory and must not make an otherwise
			// committed or rolled-back transition appear failed.
		}
	}

	/// <summary>
	/// A null candidate means ownership was handed over or never began. An activated candidate left
	/// by a failed ApplyTransition is deactivated before disposal.
	/// </summary>
	private void DisposeCandidate(ProjectScope? candidate)
	{
		if (candidate is null)
			return;
		if (candidate.IsActivated)
			TryDeactivate(candidate);
		DisposeRetiredScope(candidate);
	}

	private void TryDeactivate(ProjectScope scope)
	{
		try
		{
			_scopeController.Deactivate(scope);
		}
		catch
		{
			// Activation rollback has already run. The suppressed cleanup must not hide the failure
			// that caused rollback or mask the resulting transition status.
		}
	}

	/// <summary>
	/// Under the lock, admission refuses work once disposal is requested, links a new source to the
	/// caller's token, takes the next generation and publishes the source as newest.
	/// </summary>
	private Operation BeginOperation(CancellationToken cancellationToken)
	{
		CancellationTokenSource? previousCancellation;
		Operation operation;
		lock (_operationSync)
		{
			ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
			previousCancellation = _latestOperationCancellation;
			var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			var generation = ++_latestGeneration;
			_latestOperationCancellation = cancellation;
			operation = new Operation(generation, cancellation);
		}

		try
		{
			// The previous source is cancelled outside the lock, because Cancel runs its
			// registrations synchronously and they should not run while _operationSync is held.
			previousCancellation?.Cancel();
		}
		catch (ObjectDisposedException)
		{
			// A just-superseded cancellation registration owns its source lifetime.
		}
		return operation;
	}

	/// <summary>
	/// Clears the newest-source slot only if a newer operation has not already replaced it. This
	/// operation's own source is always disposed.
	/// </summary>
	private void EndOperation(Operation operation)
	{
		lock (_operationSync)
		{
			if (ReferenceEquals(_latestOperationCancellation, operation.Cancellation))
				_latestOperationCancellation = null;
		}
		operation.Cancellation.Dispose();
	}

	/// <summary>
	/// Returns true only for the newest generation with no disposal requested. A disposal request
	/// makes every operation stale at once.
	/// </summary>
	private bool IsCurrent(long generation)
	{
		lock (_operationSync)
			return !_disposed && !_disposeRequested && generation == _latestGeneration;
	}

	private void AssertUiThread()
	{
		// Project scopes and live collaborators become observable when their
		// publications are applied. Keep the orchestration invariant explicit in
		// production instead of allowing a future caller to bypass it.
		if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess()
			|| Environment.CurrentManagedThreadId != _ownerThreadId)
			throw new InvalidOperationException("Project lifecycle changes must run on the UI thread.");
	}

	/// <summary>Raised when the save health changes.</summary>
	public event Action<ProjectSaveHealth>? SaveHealthChanged;

	/// <summary>Raised when persistence or session cleanup fails after the main operation.</summary>
	public event Action<Exception>? PersistenceCleanupFailed;

	/// <summary>Non-acknowledgment-bearing backup outcome categories.</summary>
	public event Action<string>? BackupFailed;
	/// <summary>
	/// Raised with the completion time after LastBackupSuccessUtc has been updated and both failure
	/// fields cleared.
	/// </summary>
	public event Action<DateTimeOffset>? BackupSucceeded;

	public ProjectTransitionState TransitionState => _projectTransition.State;

	/// <summary>
	/// Holds the enum's default value until the first SetSaveHealth call.
	/// </summary>
	public ProjectSaveHealth SaveHealth => _saveHealth;

	/// <summary>
	/// This and the two failure properties are updated only by the coordinator handlers attached in
	/// AttachProductionServices.
	/// </summary>
	public DateTimeOffset? LastBackupSuccessUtc { get; private set; }

	public string? LastBackupFailureReason { get; private set; }

	public DateTimeOffset? LastBackupFailureUtc { get; private set; }

	/// <summary>
	/// True only while a Close transition has reached Saved or DiscardApproved, meaning
	/// PrepareOutgoingAsync has already settled the outgoing project.
	/// </summary>
	public bool CanCloseImmediately =>
		_projectTransition.Kind == ProjectTransitionKind.Close &&
		(_projectTransition.State == ProjectTransitionState.Saved ||
		 _projectTransition.State == ProjectTransitionState.DiscardApproved);

	/// <summary>
	/// The blank initial scope is created before the lifecycle exists. Its tick callbacks capture
	/// the lifecycle variable and throw if a scheduler fires before that variable is assigned.
	/// </summary>
	internal static ProjectLifecycleService CreateProduction(
		ProjectScopeFactory projectScopeFactory,
		SqliteProjectStoreCoordinator sqliteStoreCoordinator,
		ILogger<ProjectLifecycleService> log)
	{
		ArgumentNullException.ThrowIfNull(projectScopeFactory);
		ArgumentNullException.ThrowIfNull(sqliteStoreCoordinator);
		ArgumentNullException.ThrowIfNull(log);

		ProjectLifecycleService? lifecycle = null;
		var initialScope = projectScopeFactory.CreateBlankCandidate(
			sqliteStoreCoordinator,
			() => lifecycle?.AutoSaveTickAsync() ?? throw new InvalidOperationException("The project lifecycle is not initialized."),
			() => lifecycle?.PeriodicBackupTickAsync() ?? throw new InvalidOperationException("The project lifecycle is not initialized."));
		try
		{
			// The object initializer sets the private logger on the new instance before production
			// services are attached.
			lifecycle = new ProjectLifecycleService(initialScope)
			{
				_productionLog = log
			};
			lifecycle.AttachProductionServices(projectScopeFactory, sqliteStoreCoordinator, log);
			// Orphaned asset-intake sweeping is told about the initial project before the
			// lifecycle is returned.
			sqliteStoreCoordinator.SweepAssetIntakeOrphans(initialScope.Project);
			return lifecycle;
		}
		catch
		{
			initialScope.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Attaching the same factory and coordinator again is accepted. A different instance of either
	/// throws. A null log keeps the current logger.
	/// </summary>
	internal void AttachProductionServices(
		ProjectScopeFactory projectScopeFactory,
		SqliteProjectStoreCoordinator sqliteStoreCoordinator,
		ILogger<ProjectLifecycleService>? log = null)
	{
		ArgumentNullException.ThrowIfNull(projectScopeFactory);
		ArgumentNullException.ThrowIfNull(sqliteStoreCoordinator);

		if (_projectScopeFactory is not null && !ReferenceEquals(_projectScopeFactory, projectScopeFactory))
			throw new InvalidOperationException("The lifecycle already owns a different project factory.");
		if (_sqliteStoreCoordinator is not null && !ReferenceEquals(_sqliteStoreCoordinator, sqliteStoreCoordinator))
			throw new InvalidOperationException("The lifecycle already owns a different SQLite coordinator.");

		_projectScopeFactory = projectScopeFactory;
		_sqliteStoreCoordinator = sqliteStoreCoordinator;
		if (log is not null)
			_productionLog = log;

		if (_storeEventsAttached)
			return;

		sqliteStoreCoordinator.CleanupFailed += exception => PersistenceCleanupFailed?.Invoke(exception);
		// The failure handler records the time and category before raising BackupFailed, so
		// subscribers read up-to-date properties.
		sqliteStoreCoordinator.BackupFailed += failureCategory =>
		{
			LastBackupFailureUtc = DateTimeOffset.UtcNow;
			LastBackupFailureReason = failureCategory;
			BackupFailed?.Invoke(failureCategory);
		};
		sqliteStoreCoordinator.BackupSucceeded += completedUtc =>
		{
			LastBackupSuccessUtc = completedUtc;
			LastBackupFailureReason = null;
			LastBackupFailureUtc = null;
			BackupSucceeded?.Invoke(completedUtc);
		};
		// A refused deferred purge is only logged; no event is raised.
		sqliteStoreCoordinator.DeferredPurgeRefused += errorType =>
		{
			_productionLog.LogWarning(
				"Deferred recycle-bin destruction refused while building the outgoing save's purge clone ({ErrorType}); the marked items remain binned and were saved unfiltered",
				errorType);
		};
		_storeEventsAttached = true;
	}

	/// <summary>
	/// The tick callbacks given to each factory method read ActiveScope when they fire, not the
	/// scope they were built with.
	/// </summary>
	internal ProjectScope CreateStarterCandidate(ProjectTemplate template)
	{
		return RequireFactory().CreateStarterCandidate(
			RequireStoreCoordinator(),
			AutoSaveTickAsync,
			PeriodicBackupTickAsync,
			template);
	}

	internal ProjectScope CreateImportedManuscriptCandidate(
		IReadOnlyList<ManuscriptImportScene> scenes,
		ManuscriptImportDestination destination)
	{
		ArgumentNullException.ThrowIfNull(scenes);
		return RequireFactory().CreateImportedManuscriptCandidate(
			scenes,
			destination,
			RequireStoreCoordinator(),
			AutoSaveTickAsync,
			PeriodicBackupTickAsync);
	}

	internal ProjectScope CreateLoadedCandidate(SqliteProjectCandidate loadedCandidate)
	{
		ArgumentNullException.ThrowIfNull(loadedCandidate);
		return RequireFactory().CreateLoadedCandidate(
			loadedCandidate,
			RequireStoreCoordinator(),
			AutoSaveTickAsync,
			PeriodicBackupTickAsync);
	}

	/// <summary>
	/// Unlike the other factory paths, the periodic backup callback here is bound to this project's
	/// own rootless store context and mutation hub. It reads the hub's generation on each call.
	/// </summary>
	internal ProjectScope CreateRootlessCandidate(ProjectManager project)
	{
		ArgumentNullException.ThrowIfNull(project);
		if (project.MutationEvents is not MutationEvents mutationEvents)
			throw new InvalidOperationException("The project must carry its concrete isolated mutation hub.");
		var coordinator = RequireStoreCoordinator();
		var storeContext = coordinator.CreateRootless(project);
		return RequireFactory().CreateCandidate(
			project,
			mutationEvents,
			AutoSaveTickAsync,
			() => coordinator.TryCreatePeriodicBackupAsync(storeContext, mutationEvents.MutationGeneration),
			storeContext);
	}

	/// <summary>
	/// Switches to a new starter project, using EnsureOutgoingDurableAsync as the finalize step. On
	/// Applied, save health becomes Healthy.
	/// </summary>
	internal async Task<ProjectLifecycleTransitionStatus> NewProjectAsync(
		ProjectTemplate template,
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<ProjectScope, IProjectScopeInstallation> stageCandidate,
		Action resumeSession,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(stageCandidate);
		ArgumentNullException.ThrowIfNull(resumeSession);

		try
		{
			var result = await SwitchWithInstallationAsync(
				prepareCurrent,
				_ => Task.FromResult(CreateStarterCandidate(template)),
				stageCandidate,
				finalizeCurrent: EnsureOutgoingDurableAsync,
				cancellationToken: cancellationToken);
			if (result == ProjectLifecycleTransitionStatus.Applied)
				SetSaveHealth(ProjectSaveHealth.Healthy);
			// The finally block repeats the reset for the exception path. The reset acts only
			// while the state is Saved or DiscardApproved, so the second call does nothing after
			// the first.
			ResetCompletedSwitchIfNeeded();
			return result;
		}
		finally
		{
			ResetCompletedSwitchIfNeeded();
			// The session is always resumed, and failures are logged and reported rather than
			// thrown.
			ResumeSessionSafely(resumeSession);
		}
	}

	/// <summary>
	/// Same flow as NewProjectAsync, except that the candidate is built from the imported scenes
	/// and destination.
	/// </summary>
	internal async Task<ProjectLifecycleTransitionStatus> ImportManuscriptAsync(
		IReadOnlyList<ManuscriptImportScene> scenes,
		ManuscriptImportDestination destination,
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<ProjectScope, IProjectScopeInstallation> stageCandidate,
		Action resumeSession,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(scenes);
		ArgumentNullException.ThrowIfNull(stageCandidate);
		ArgumentNullException.ThrowIfNull(resumeSession);

		try
		{
			var result = await SwitchWithInstallationAsync(
				prepareCurrent,
				_ => Task.FromResult(CreateImportedManuscriptCandidate(scenes, destination)),
				stageCandidate,
				finalizeCurrent: EnsureOutgoingDurableAsync,
				cancellationToken: cancellationToken);
			if (result == ProjectLifecycleTransitionStatus.Applied)
				SetSaveHealth(ProjectSaveHealth.Healthy);
			ResetCompletedSwitchIfNeeded();
			return result;
		}
		finally
		{
			ResetCompletedSwitchIfNeeded();
			ResumeSessionSafely(resumeSession);
		}
	}

	internal async Task<ProjectLifecycleTransitionStatus> OpenAsync(
		string rootPath,
		bool isRootless,
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<ProjectScope, ProjectSqliteStoreContext, string?, IProjectScopeInstallation> stageCandidate,
		Action resumeSession,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
		ArgumentNullException.ThrowIfNull(prepareCurrent);
		ArgumentNullException.ThrowIfNull(stageCandidate);
		ArgumentNullException.ThrowIfNull(resumeSession);

		try
		{
			// Loading runs inside candidate creation, so the store is opened under the gate and
			// only after prepareCurrent has accepted the outgoing project.
			return await SwitchLoadedAsync(
				token => RequireStoreCoordinator().OpenAsync(rootPath, isRootless, token),
				prepareCurrent,
				stageCandidate,
				cancellationToken,
				requiresFinalDurability: true);
		}
		finally
		{
			ResetCompletedSwitchIfNeeded();
			ResumeSessionSafely(resumeSession);
		}
	}

	internal IReadOnlyList<RootlessStoreListing> EnumerateRootlessStores() =>
		RequireStoreCoordinator().EnumerateRootlessStores();

	internal bool IsUnfiledStorePath(string candidateRoot) =>
		RequireStoreCoordinator().IsUnfiledStorePath(candidateRoot);

	internal Task<Elvoro.Persistence.Sqlite.UnfiledStoreRetirementOutcome> RetireRootlessStoreAsync(
		Elvoro.Persistence.Sqlite.StoreInstanceId storeInstanceId,
		CancellationToken cancellationToken = default) =>
		RequireStoreCoordinator().RetireRootlessStoreAsync(storeInstanceId, cancellationToken);

	internal Task<SqliteBackupCandidate?> FindNewestVerifiedBackupForSourceAsync(
		string sourceRoot,
		CancellationToken cancellationToken = default) =>
		RequireStoreCoordinator().FindNewestVerifiedBackupForSourceAsync(sourceRoot, cancellationToken);

	internal async Task<ProjectLifecycleTransitionStatus> RestoreBackupAsCopyAsync(
		SqliteBackupCandidate backup,
		string destinationRoot,
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<ProjectScope, ProjectSqliteStoreContext, string?, IProjectScopeInstallation> stageCandidate,
		Action resumeSession,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(backup);
		ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);
		ArgumentNullException.ThrowIfNull(resumeSession);

		try
		{
			// Restores the backup into destinationRoot through the same loaded-candidate path as
			// OpenAsync, including the outgoing durability check.
			return await SwitchLoadedAsync(
				token => RequireStoreCoordinator().RestoreBackupAsCopyAsync(backup, destinationRoot, token),
				prepareCurrent,
				stageCandidate,
				cancellationToken,
				requiresFinalDurability: true);
		}
		finally
		{
			ResetCompletedSwitchIfNeeded();
			ResumeSessionSafely(resumeSession);
		}
	}

	internal async Task<ProjectLifecycleTransitionStatus> ReloadAsync(
		Func<ProjectScope, ProjectSqliteStoreContext, string?, IProjectScopeInstallation> stageCandidate,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(stageCandidate);
		ProjectSqliteStoreContext? sourceContext = null;
		// No finalize step runs, so the outgoing scope is not saved before it is replaced by its
		// reloaded copy.
		return await SwitchLoadedAsync(
			token => RequireStoreCoordinator().ReloadActiveAsync(
				sourceContext ?? throw new InvalidOperationException("Reload source was not reserved by the lifecycle operation."),
				token),
			(sourceScope, _) =>
			{
				sourceContext = sourceScope.StoreContext;
				return Task.FromResult(sourceContext is not null && sourceContext.IsMaterialized);
			},
			stageCandidate,
			cancellationToken,
			requiresFinalDurability: false);
	}

	internal async Task<ProjectLifecycleTransitionStatus> SaveAsAsync(
		string destinationRoot,
		Func<string, IProjectScopeInstallation> stagePresentation,
		Func<Task>? candidateAdmissionBarrier = null,
		Action? rootlessRetirementFault = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);
		ArgumentNullException.ThrowIfNull(stagePresentation);
		// Canonicalizes the destination; for example, "C:\Books\Novel\" becomes "C:\Books\Novel".
		var canonicalDestination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot));

		try
		{
			// The Save As transaction runs under the gate against the active scope. Its
			// installation callback marks save health Healthy.
			return await RunActiveCommandAsync(async (scope, operationToken) =>
			{
				var transaction = new ProjectSaveAsTransaction(
					RequireStoreCoordinator(),
					_productionLog,
					canonicalDestination,
					stagePresentation,
					onInstalled: () => SetSaveHealth(ProjectSaveHealth.Healthy),
					candidateAdmissionBarrier: candidateAdmissionBarrier,
					rootlessRetirementFault: rootlessRetirementFault);
				await transaction.ExecuteAsync(scope, operationToken);
				return ProjectLifecycleTransitionStatus.Applied;
			}, cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return ProjectLifecycleTransitionStatus.Cancelled;
		}
		catch (OperationCanceledException)
		{
			return ProjectLifecycleTransitionStatus.Superseded;
		}
	}

	/// <summary>
	/// Wraps a store load as the candidate factory. The load's ownership source and root are
	/// captured for the staging delegate, and a rootless candidate passes a null root.
	/// </summary>
	private async Task<ProjectLifecycleTransitionStatus> SwitchLoadedAsync(
		Func<CancellationToken, Task<SqliteProjectCandidate>> loadCandidate,
		Func<ProjectScope, CancellationToken, Task<bool>> prepareCurrent,
		Func<ProjectScope, ProjectSqliteStoreContext, string?, IProjectScopeInstallation> stageCandidate,
		CancellationToken cancellationToken,
		bool requiresFinalDurability)
	{
		ArgumentNullException.ThrowIfNull(loadCandidate);
		SqliteProjectCandidate? loadedCandidate = null;
		ProjectSqliteStoreContext? ownershipSource = null;
		string? projectRoot = null;
		var scopeCreated = false;
		try
		{
			var result = await SwitchWithInstallationAsync(
				prepareCurrent,
				async token =>
				{
					loadedCandidate = await loadCandidate(token);
					ownershipSource = loadedCandidate.OwnershipSource;
					projectRoot = loadedCandidate.IsRootless ? null : loadedCandidate.RootPath;
					var scope = CreateLoadedCandidate(loadedCandidate);
					scopeCreated = true;
					return scope;
				},
				scope => stageCandidate(scope, ownershipSource!, projectRoot),
				finalizeCurrent: requiresFinalDurability ? EnsureOutgoingDurableAsync : null,
				cancellationToken: cancellationToken);
			if (result == ProjectLifecycleTransitionStatus.Applied)
				SetSaveHealth(ProjectSaveHealth.Healthy);
			ResetCompletedSwitchIfNeeded();
			return result;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception) when (scopeCreated)
		{
			throw new ProjectScopeInstallationException(exception);
		}
		finally
		{
			// The loaded candidate is disposed whenever this method ends, whether or not the
			// switch applied.
			loadedCandidate?.Dispose();
		}
	}

	/// <summary>
	/// Saves whatever scope is active when the tick fires, without entering the transition gate.
	/// With no active scope or no store context it returns without changing save health.
	/// </summary>
	private async Task AutoSaveTickAsync()
	{
		var scope = ActiveScope;
		var context = scope?.StoreContext;
		if (scope is null || context is null) return;
		SetSaveHealth(ProjectSaveHealth.Saving);
		try
		{
			var result = await RequireStoreCoordinator().SaveAsync(
				context,
				scope.Project,
				scope.HasMutatedSinceAttach);
			if (result is not null && result.Outcome == ProjectStoreSaveOutcome.UnsafeSession)
			{
				// A publishing commit was interrupted after SQL intent: the connection is gone but
				// the snapshot's durability is verified. Enter quarantine so the end-of-tick health
				// equals the saturation the user sees, while autosave re-arms for recovery.
				// "Validation" keeps this distinct from an external database claim owner.
				scope.Project.Quarantine.EnterExternal("SQLiteSnapshotValidation", result.Cause);
			}
			// Maps outcomes to health: Success gives Healthy, Conflict gives Conflict,
			// UnsafeSession gives Unsafe, and any other outcome, or a null result, gives Failed.
			SetSaveHealth(result?.Outcome switch
			{
				ProjectStoreSaveOutcome.Success => ProjectSaveHealth.Healthy,
				ProjectStoreSaveOutcome.Conflict => ProjectSaveHealth.Conflict,
				ProjectStoreSaveOutcome.UnsafeSession => ProjectSaveHealth.Unsafe,
				_ => ProjectSaveHealth.Failed
			});
			if (result?.IsSuccess == true)
				scope.Library.RefreshAssets();

			// Autosave failures are routinely expected while the project is read-only, quarantined,
			// conflicting, or mid-recovery, and autosave fires repeatedly. Record once per failure
			// category, only when it changes, and name the store instance so a report attributes
			// the failure without needing the reproduction.
			if (result is not null && !result.IsSuccess && ShouldLogAutosaveFailure(scope, result.Outcome.ToString()))
			{
				_productionLog.LogWarning(
					result.Cause,
					"Autosave tick did not persist ({Outcome}, expectedGeneration={ExpectedGeneration}, actualGeneration={ActualGeneration}, mutationRevision={MutationRevision}, store=[{StoreSession}]): {TechnicalFailure}",
					result.Outcome,
					result.ExpectedGeneration,
					result.ActualGeneration,
					result.PlannedMutationRevision,
					DescribeStoreSession(context),
					result.TechnicalFailure ?? "(no technical detail)");
			}
		}
		catch (Exception exception)
		{
			SetSaveHealth(ProjectSaveHealth.Failed);
			// Thrown failures are throttled with the exception type name as the signature, in the
			// same way as outcome failures.
			if (ShouldLogAutosaveFailure(scope, exception.GetType().Name))
			{
				_productionLog.LogWarning(
					exception,
					"Autosave tick failed ({ExceptionType}, store=[{StoreSession}])",
					exception.GetType().Name,
					DescribeStoreSession(context));
			}
		}
	}

	/// <summary>
	/// Returns false only when both the remembered scope and the signature match. For example,
	/// Conflict, Conflict, Failed, Conflict logs the first, third and fourth. A success does not
	/// clear the memory, so an identical failure after a success stays unlogged.
	/// </summary>
	private bool ShouldLogAutosaveFailure(ProjectScope scope, string failureSignature)
	{
		// TryGetTarget, not IsAlive: the logged scope can be replaced between attempts, and comparing
		// against a collected scope would wrongly suppress the first record of a different scope.
		if (_autosaveFailureLoggedScope is not null
			&& _autosaveFailureLoggedScope.TryGetTarget(out var loggedScope)
			&& ReferenceEquals(loggedScope, scope)
			&& string.Equals(_autosaveFailureLoggedSignature, failureSignature, StringComparison.Ordinal))
		{
			return false;
		}

		_autosaveFailureLoggedScope = new WeakReference<ProjectScope>(scope);
		_autosaveFailureLoggedSignature = failureSignature;
		return true;
	}

	/// <summary>
	/// Returns "not materialized" when the context has no session. Otherwise it reports the store
	/// instance, expected save generation and the unsafe and writable flags.
	/// </summary>
	private static string DescribeStoreSession(ProjectSqliteStoreContext context)
	{
		var session = context.Session;
		if (session is null)
			return "not materialized";
		return
			$"storeInstanceId={session.Identity.StoreInstanceId.Value:D}, " +
			$"generation={session.ExpectedSaveGeneration}, unsafe={session.IsUnsafe}, " +
			$"writable={session.HasWritableConnection}";
	}

	/// <summary>
	/// Returns false without calling the coordinator when there is no active scope or context.
	/// Otherwise it passes the hub's current mutation generation.
	/// </summary>
	private Task<bool> PeriodicBackupTickAsync()
	{
		var scope = ActiveScope;
		var context = scope?.StoreContext;
		return context is null || scope is null
			? Task.FromResult(false)
			: RequireStoreCoordinator().TryCreatePeriodicBackupAsync(
				context,
				scope.Project.MutationEvents.MutationGeneration);
	}

	/// <summary>
	/// Runs under the gate through RunActiveCommandAsync, so a requested save never overlaps a
	/// switch, close or export.
	/// </summary>
	internal async Task<ProjectStoreSaveResult?> SaveCurrentAsync(
		CancellationToken cancellationToken = default)
	{
		return await RunActiveCommandAsync(
			(scope, token) => SaveCurrentCoreAsync(scope, token),
			cancellationToken);
	}

	private async Task<ProjectStoreSaveResult?> SaveCurrentCoreAsync(
		ProjectScope scope,
		CancellationToken cancellationToken)
	{
		// Quarantined projects are refused before live edits are committed.
		if (scope.IsQuarantined)
			throw new InvalidOperationException("The quarantined project cannot use the ordinary canonical save pipeline.");
		scope.CommitLiveEdits();
		var context = scope.StoreContext
			?? throw new InvalidOperationException("The active project has no SQLite context.");
		SetSaveHealth(ProjectSaveHealth.Saving);
		try
		{
			// Passes true where autosave passes HasMutatedSinceAttach, the same argument the
			// emergency flush names ownershipKnown.
			var result = await RequireStoreCoordinator().SaveAsync(
				context,
				scope.Project,
				true,
				cancellationToken: cancellationToken);
			SetSaveHealth(result?.Outcome switch
			{
				ProjectStoreSaveOutcome.Success => ProjectSaveHealth.Healthy,
				ProjectStoreSaveOutcome.Conflict => ProjectSaveHealth.Conflict,
				ProjectStoreSaveOutcome.UnsafeSession => ProjectSaveHealth.Unsafe,
				_ => ProjectSaveHealth.Failed
			});
			if (result?.IsSuccess == true)
				scope.Library.RefreshAssets();
			// Unlike autosave, every unsuccessful requested save is logged, with no throttling.
			if (result is not null && !result.IsSuccess)
			{
				_productionLog.LogWarning(
					result.Cause,
					"Requested save did not persist ({Outcome}, expectedGeneration={ExpectedGeneration}, actualGeneration={ActualGeneration}, store=[{StoreSession}]): {TechnicalFailure}",
					result.Outcome,
					result.ExpectedGeneration,
					result.ActualGeneration,
					DescribeStoreSession(context),
					result.TechnicalFailure ?? "(no technical detail)");
			}
			// After an UnsafeSession outcome, the session is marked unsafe and the project enters
			// quarantine, which later refuses ordinary saves and export.
			if (result is not null && result.Outcome == ProjectStoreSaveOutcome.UnsafeSession)
			{
				context.Session?.MarkUnsafe();
				scope.Project.Quarantine.EnterExternal("SQLiteSnapshotValidation", result.Cause);
			}
			return result;
		}
		catch (Exception exception)
		{
			SetSaveHealth(ProjectSaveHealth.Failed);
			_productionLog.LogWarning(
				exception,
				"Requested save failed ({ExceptionType}, store=[{StoreSession}])",
				exception.GetType().Name,
				DescribeStoreSession(context));
			throw;
		}
	}

	/// <summary>
	/// Settles the outgoing project for a close or switch. It suspends the session and autosave,
	/// saves in a loop and asks the user on conflict or failure. A finished outcome (Saved or
	/// DiscardApproved) leaves both suspended for the caller to retire; every other exit resumes
	/// them.
	/// </summary>
	internal async Task<ProjectTransitionResult> PrepareOutgoingAsync(
		ProjectTransitionKind kind,
		Action suspendSession,
		Action resumeSession,
		Func<Task<ProjectWriteConflictDecision>> chooseConflict,
		Func<Task<CloseFailureDecision>> chooseFailure,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(suspendSession);
		ArgumentNullException.ThrowIfNull(resumeSession);
		ArgumentNullException.ThrowIfNull(chooseConflict);
		ArgumentNullException.ThrowIfNull(chooseFailure);

		// When the transition machine refuses to begin, KeepOpen is returned before anything is
		// suspended.
		if (!_projectTransition.TryBegin(kind))
			return ProjectTransitionResult.KeepOpen;
		ProjectScope? scope = null;
		var finished = false;
		var outgoingAutosaveWasActive = false;
		var sessionSuspended = false;

		try
		{
			var outgoingScope = ActiveScope
				?? throw new InvalidOperationException("An outgoing transaction requires an active scope.");
			scope = outgoingScope;
			if (scope.IsQuarantined)
				return _projectTransition.Cancel();
			outgoingAutosaveWasActive = scope.AutoSave.Lifecycle == SaveSchedulerLifecycle.Active;
			// Set before calling suspendSession, so a throw from it still leads the finally block
			// to attempt a resume.
			sessionSuspended = true;
			suspendSession();
			scope.SuspendAutosave();
			var context = scope.StoreContext
				?? throw new InvalidOperationException("The active project has no SQLite context.");

			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				_projectTransition.BeginSave();
				SetSaveHealth(ProjectSaveHealth.Saving);
				ProjectStoreSaveResult? result;
				try
				{
					scope.CommitLiveEdits();
					// A rootless store that was never written, holding an unchanged project, has
					// nothing to persist and counts as Saved.
					if (context.IsRootless && !context.IsMaterialized && !scope.HasMutatedSinceAttach)
					{
						SetSaveHealth(ProjectSaveHealth.Healthy);
						finished = true;
						return _projectTransition.CompleteSaved();
					}
					result = await RequireStoreCoordinator().SaveAsync(
						context,
						scope.Project,
						scope.HasMutatedSinceAttach,
						cancellationToken: cancellationToken,
						closeDurableCertification: true);
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception exception)
				{
					_productionLog.LogError(exception, "Outgoing SQLite save failed");
					result = null;
				}
				if (result?.IsSuccess == true)
				{
					SetSaveHealth(ProjectSaveHealth.Healthy);
					try
					{
						// The close backup timeout is linked to the caller's token, so either one
						// cancels the backup.
						using var closeBackupTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
						closeBackupTimeout.CancelAfter(OptionalCloseBackupTimeout);
						await RequireStoreCoordinator().TryCreateCloseBackupAsync(
							context,
							SqliteProjectBackupService.BackupInterval,
							closeBackupTimeout.Token);
					}
					catch (Exception exception)
					{
						_productionLog.LogWarning(
							exception,
							"Optional close backup failed after the project save committed");
					}
					finished = true;
					return _projectTransition.CompleteSaved();
				}

				_projectTransition.AwaitFailureDecision();
				if (result?.Outcome == ProjectStoreSaveOutcome.Conflict)
				{
					SetSaveHealth(ProjectSaveHealth.Conflict);
					// Only Cancel and SaveAs are accepted for a conflict. SaveAs cancels the
					// transition and returns SaveAsRequested, and because finished stays false the
					// session and autosave are resumed.
					switch (await chooseConflict())
					{
						case ProjectWriteConflictDecision.Cancel:
							return _projectTransition.Cancel();
						case ProjectWriteConflictDecision.SaveAs:
							_projectTransition.Cancel();
							return ProjectTransitionResult.SaveAsRequested;
						default:
							throw new InvalidOperationException("Unknown project-write conflict decision.");
					}
				}
				// An interrupted SQLite commit is structurally unsafe rather than a generic save
				// failure; report it as the Unsafe saturation it truly is.
				if (result?.Outcome == ProjectStoreSaveOutcome.UnsafeSession)
				{
					SetSaveHealth(ProjectSaveHealth.Unsafe);
					scope.Project.Quarantine.EnterExternal("SQLiteSnapshotValidation", result.Cause);
				}
				else
				{
					SetSaveHealth(ProjectSaveHealth.Failed);
				}
				switch (await chooseFailure())
				{
					// Retry goes back to the top of the loop and saves again.
					case CloseFailureDecision.Retry:
						continue;
					case CloseFailureDecision.SaveAs:
						_projectTransition.Cancel();
						return ProjectTransitionResult.SaveAsRequested;
					case CloseFailureDecision.Cancel:
						return _projectTransition.Cancel();
					case CloseFailureDecision.QuitWithoutSaving:
						finished = true;
						return _projectTransition.CompleteDiscard();
					default:
						throw new InvalidOperationException("Unknown close-save failure decision.");
				}
			}
		}
		finally
		{
			if (!finished)
			{
				// On an unfinished exit, a Saved or DiscardApproved state is reset and any other
				// non-idle state is cancelled.
				if (_projectTransition.State is ProjectTransitionState.Saved or ProjectTransitionState.DiscardApproved)
					CompletePreparedSwitch();
				else if (_projectTransition.State != ProjectTransitionState.Idle)
					_projectTransition.Cancel();
				// Autosave is resumed only if it ran before and the scope is neither disposed nor
				// quarantined. An UnsafeSession outcome quarantines the scope, which keeps it
				// suspended.
				if (outgoingAutosaveWasActive && scope is not null && !scope.IsDisposed && !scope.IsQuarantined)
					scope.ResumeAutosave();
				if (sessionSuspended)
					ResumeSessionSafely(resumeSession);
			}
		}
	}

	internal async Task<ProjectTransitionResult> CloseProjectAsync(
		Action suspendSession,
		Action resumeSession,
		Action stopSession,
		Func<Task<ProjectWriteConflictDecision>> chooseConflict,
		Func<Task<CloseFailureDecision>> chooseFailure,
		Func<Task<bool>> runSaveAs,
		Func<Task>? preparedBarrier = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(stopSession);
		ArgumentNullException.ThrowIfNull(runSaveAs);

		var result = ProjectTransitionResult.KeepOpen;
		ProjectLifecycleTransitionStatus status;
		try
		{
		// PrepareOutgoingAsync runs as CloseAsync's prepare step, so its save and dialog loop runs
		// under the gate. Its result is captured for the finalize step and for the code after the
		// close.
		status = await CloseAsync(async (_, token) =>
		{
			result = await PrepareOutgoingAsync(
				ProjectTransitionKind.Close,
				suspendSession,
				resumeSession,
				chooseConflict,
				chooseFailure,
				token);
			// preparedBarrier runs after a non-KeepOpen result and before CloseAsync continues to
			// the autosave drain.
			if (result != ProjectTransitionResult.KeepOpen && preparedBarrier is not null)
				await preparedBarrier();
			return result != ProjectTransitionResult.KeepOpen;
		}, cancellationToken, async (scope, token) =>
		{
			var accepted = result == ProjectTransitionResult.ProceedAfterExplicitDiscard;
			if (!accepted)
				accepted = await EnsureOutgoingDurableAsync(scope, token);
			return accepted;
		});
		}
		catch
		{
			// A throw after preparation leaves the prepared state and the suspended session
			// with this method, so they are cleared and resumed before the exception continues.
			// Save As was already cancelled and resumed by PrepareOutgoingAsync.
			if (result is not (ProjectTransitionResult.KeepOpen or ProjectTransitionResult.SaveAsRequested))
			{
				CompletePreparedSwitch();
				ResumeSessionSafely(resumeSession);
			}
			throw;
		}

		// Once the close has applied, the session is stopped and the prepared result is returned
		// to the caller.
		if (status == ProjectLifecycleTransitionStatus.Applied)
		{
			try
			{
				stopSession();
			}
			finally
			{
				// The project is closed and the session detached; no intake for it is in
				// flight, so the sweep's no-race precondition holds and clearing the
				// marker lets the next project's sweep run. Runs even if stopSession threw.
				RequireStoreCoordinator().SweepAssetIntakeOrphans(project: null);
			}
			return result;
		}

		// A requested Save As runs only after the close did not apply, and the project then stays
		// open.
		if (result == ProjectTransitionResult.SaveAsRequested)
		{
			await runSaveAs();
			return ProjectTransitionResult.KeepOpen;
		}
		// Other prepared results, where finalize failed or the close was superseded, left the
		// transition prepared and the session suspended, so both are restored here.
		if (result != ProjectTransitionResult.KeepOpen)
		{
			CompletePreparedSwitch();
			ResumeSessionSafely(resumeSession);
		}
		return ProjectTransitionResult.KeepOpen;
	}

	/// <summary>
	/// Returns the transition machine from its prepared state once the caller has proceeded or
	/// abandoned the switch.
	/// </summary>
	internal void CompletePreparedSwitch() => _projectTransition.ResetAfterProceeding();

	/// <summary>
	/// Acts only while the state is Saved or DiscardApproved, so calling it again after a reset
	/// does nothing.
	/// </summary>
	private void ResetCompletedSwitchIfNeeded()
	{
		if (_projectTransition.State is ProjectTransitionState.Saved or ProjectTransitionState.DiscardApproved)
			CompletePreparedSwitch();
	}

	/// <summary>
	/// Synchronous last-chance save, outside the gate, of whatever scope is active. It returns
	/// before writing when there is nothing to save or the scope is quarantined. An uncommitted or
	/// throwing save falls back to a raw recovery copy, whose path is returned; if the copy also
	/// fails, Failed is returned.
	/// </summary>
	internal ProjectEmergencyFlushResult TryEmergencyFlush(TimeSpan timeout)
	{
		var scope = ActiveScope;
		var context = scope?.StoreContext;
		if (scope is null || context is null)
			return ProjectEmergencyFlushResult.NothingToSave;
		if (scope.IsQuarantined)
			return ProjectEmergencyFlushResult.Quarantined;
		if (!scope.HasMutatedSinceAttach)
			return ProjectEmergencyFlushResult.NothingToSave;
		try
		{
			using var deadline = new CancellationTokenSource(timeout);
			// Run on a worker thread with an independent SQLite connection. The caller
			// is typically the UI thread cooperating with a native deadline.
			var result = Task.Run(() => RequireStoreCoordinator().SaveAsync(
				context,
				scope.Project,
				ownershipKnown: true,
				cancellationToken: deadline.Token,
				closeDurableCertification: false)).GetAwaiter().GetResult();
			if (result is not null && result.IsSuccess)
				return ProjectEmergencyFlushResult.Saved;
			_productionLog.LogError("Emergency project flush did not commit (outcome {Outcome})", result?.Outcome.ToString() ?? "null");
		}
		catch (Exception exception)
		{
			_productionLog.LogError(exception, "Emergency project flush failed; attempting a raw side-copy");
		}
		try
		{
			// The copy gets the larger of the caller's timeout and the 2-second floor.
			var recoveryTimeout = timeout > MinimumRecoveryCopyTimeout ? timeout : MinimumRecoveryCopyTimeout;
			var copyPath = RequireStoreCoordinator().WriteEmergencyRecoveryCopy(
				context,
				scope.Project,
				EmergencyRecoveryDirectory,
				recoveryTimeout);
			return new ProjectEmergencyFlushResult(ProjectEmergencyFlushOutcome.SavedToRecoveryCopy, copyPath);
		}
		catch (Exception exception)
		{
			_productionLog.LogError(exception, "Emergency raw recovery copy failed");
			return ProjectEmergencyFlushResult.Failed;
		}
	}

	/// <summary>Exports the active project as a shareable project website.</summary>
	internal async Task ExportReadableHtmlAsync(
		string destinationPath,
		DateTimeOffset createdUtc,
		ReadableWebsiteOptions options,
		CancellationToken cancellationToken = default)
	{
		// Accepted website requests use the same exclusive save pipeline as every
		// other save-bearing command.
		await ExportReadableHtmlArtifactAsync(destinationPath, createdUtc, options, cancellationToken);
	}

	/// <summary>
	/// The argument check is inside the try, so an invalid path is logged before being rethrown.
	/// The caller's own cancellation is rethrown without logging.
	/// </summary>
	private async Task ExportReadableHtmlArtifactAsync(
		string destinationPath,
		DateTimeOffset createdUtc,
		ReadableWebsiteOptions websiteOptions,
		CancellationToken cancellationToken)
	{
		try
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
			// Export runs under the gate as a committed save followed by publishing. A save that
			// produces no package throws, so nothing is published from uncommitted state.
			await RunActiveCommandAsync(async (scope, operationToken) =>
			{
				if (scope.IsQuarantined)
					throw new InvalidOperationException("The quarantined project cannot use readable export.");
				scope.CommitLiveEdits();
				var context = scope.StoreContext
					?? throw new InvalidOperationException("Readable export requires a canonical store.");
				SetSaveHealth(ProjectSaveHealth.Saving);
				var preparation = await RequireStoreCoordinator().SaveAndExtractReadableAsync(
					context,
					scope.Project,
					createdUtc,
					operationToken);
				SetSaveHealth(preparation.SaveResult.Outcome switch
				{
					ProjectStoreSaveOutcome.Success => ProjectSaveHealth.Healthy,
					ProjectStoreSaveOutcome.Conflict => ProjectSaveHealth.Conflict,
					ProjectStoreSaveOutcome.UnsafeSession => ProjectSaveHealth.Unsafe,
					_ => ProjectSaveHealth.Failed
				});
				// An unsafe save marks the session unsafe and quarantines the project before the
				// missing-package check throws.
				if (preparation.SaveResult.Outcome == ProjectStoreSaveOutcome.UnsafeSession)
				{
					context.Session?.MarkUnsafe();
					scope.Project.Quarantine.EnterExternal(
						"SQLiteSnapshotValidation",
						preparation.SaveResult.Cause);
				}
				var package = preparation.Package
					?? throw new InvalidOperationException("Readable export requires a successful committed save.");
				var publisher = new ReadableExportPublisher();
				// Publishing runs on a worker thread and observes the operation token, so
				// supersession or disposal cancels it.
				await Task.Run(
					() => publisher.PublishWebsiteAsync(package, destinationPath, websiteOptions, operationToken),
					operationToken);
				return true;
			}, cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception)
		{
			_productionLog.LogError(exception, "Shareable Project Website export failed");
			throw;
		}
	}

	/// <summary>
	/// Raises the event only on change; for example, setting Saving while already Saving raises
	/// nothing.
	/// </summary>
	private void SetSaveHealth(ProjectSaveHealth value)
	{
		if (_saveHealth == value)
			return;
		_saveHealth = value;
		SaveHealthChanged?.Invoke(value);
	}

	/// <summary>
	/// A failed resume is logged and forwarded to PersistenceCleanupFailed, so cleanup never
	/// replaces the operation's own result or exception.
	/// </summary>
	private void ResumeSessionSafely(Action resumeSession)
	{
		try
		{
			resumeSession();
		}
		catch (Exception exception)
		{
			_productionLog.LogWarning(exception, "Project lifecycle cleanup could not resume usage tracking");
			try
			{
				PersistenceCleanupFailed?.Invoke(exception);
			}
			catch
			{
				// Cleanup notification is advisory.
			}
		}
	}

	/// <summary>
	/// Saves the outgoing scope until a save certifies the latest edits. A quarantined scope, a
	/// failed save or a null result returns false. A thrown exception, including cancellation,
	/// propagates.
	/// </summary>
	private async Task<bool> EnsureOutgoingDurableAsync(ProjectScope scope, CancellationToken cancellationToken)
	{
		if (scope.IsQuarantined)
			return false;
		var context = scope.StoreContext ?? throw new InvalidOperationException("The outgoing project has no SQLite context.");
		while (true)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// A Reload or discard enters this transaction before the pending edit has been
			// committed to the live model. CommitLiveEdits is idempotent and guarantees that
			// the following clean/no-ownership decision observes every accepted edit.
			scope.CommitLiveEdits();
			var plannedMutationRevision = scope.Project.MutationEvents.MutationGeneration;
			if (context.IsRootless && !context.IsMaterialized && !scope.HasMutatedSinceAttach)
				return plannedMutationRevision == 0;
			var result = await RequireStoreCoordinator().SaveAsync(
				context,
				scope.Project,
				scope.HasMutatedSinceAttach,
				cancellationToken,
				closeDurableCertification: true);
			if (result is null || !result.IsSuccess)
				return false;
			// Success certifies the captured source plus only its own ledger. A live edit made while
			// the writer was running has no source recovery artifact yet and must be saved too.
			if (result.PlannedMutationRevision == scope.Project.MutationEvents.MutationGeneration)
			{
				SetSaveHealth(ProjectSaveHealth.Healthy);
				return true;
			}
		}
	}

	/// <summary>
	/// Admits a command the same way a switch is admitted. A stale operation throws
	/// OperationCanceledException carrying the operation token instead of returning a status, and a
	/// missing active scope throws InvalidOperationException.
	/// </summary>
	private async Task<TResult> RunActiveCommandAsync<TResult>(
		Func<ProjectScope, CancellationToken, Task<TResult>> command,
		CancellationToken cancellationToken)
	{
		AssertUiThread();
		ArgumentNullException.ThrowIfNull(command);
		var operation = BeginOperation(cancellationToken);
		var gateEntered = false;
		try
		{
			await _transitionGate.WaitAsync(operation.Token);
			gateEntered = true;
			AssertUiThread();
			operation.Token.ThrowIfCancellationRequested();
			if (!IsCurrent(operation.Generation))
				throw new OperationCanceledException(operation.Token);
			var scope = ActiveScope
				?? throw new InvalidOperationException("The project lifecycle has no active scope.");
			return await command(scope, operation.Token);
		}
		finally
		{
			if (gateEntered)
				_transitionGate.Release();
			EndOperation(operation);
		}
	}

	/// <summary>
	/// These throw until AttachProductionServices has supplied the factory and the SQLite
	/// coordinator.
	/// </summary>
	private ProjectScopeFactory RequireFactory() =>
		_projectScopeFactory ?? throw new InvalidOperationException("Production scope factory is not attached.");

	private SqliteProjectStoreCoordinator RequireStoreCoordinator() =>
		_sqliteStoreCoordinator ?? throw new InvalidOperationException("Production SQLite coordinator is not attached.");
}
