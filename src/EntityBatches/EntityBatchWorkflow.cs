/*
 * Drives one EntityBatch through its lifecycle with a Stateless state machine whose state lives in
 * the batch itself: the machine reads Status and writes it through SetStatus, passing the pending
 * _reason. Each public action first checks that its trigger is permitted, throwing
 * EntityBatchInvalidStatusException otherwise, then fires the trigger with typed arguments. Entry
 * actions update batch fields or call the row repository to delete, approve, queue or cancel rows,
 * and every transition appends a change record. The path runs from upload and parsing through
 * submission, review and approval to Waiting, and then to one of the terminal states grouped under
 * ShutDown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Stateless;
using Stateless.Graph;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.Timing;
using Ixtetor.Galralin.Users;

namespace Ixtetor.Galralin.Batching.EntityBatches;

// https://github.com/dotnet-state-machine/stateless
public class EntityBatchWorkflow
{
    /// <summary>
    /// The (Guid, string) triggers carry the acting user and a reason, which OnTransitionedAsync
    /// reads by position. The others carry the file name and token, the parse result with the
    /// invalid-rows token, or the row stats that the guards inspect.
    /// </summary>
    private readonly StateMachine<EntityBatchStatus, Trigger>.TriggerWithParameters<string, string> _importTrigger;
    private readonly StateMachine<EntityBatchStatus, Trigger>.TriggerWithParameters<bool, string> _completeParseTrigger;
    private readonly StateMachine<EntityBatchStatus, Trigger>.TriggerWithParameters<Guid, string> _rejectTrigger;
    private readonly StateMachine<EntityBatchStatus, Trigger>.TriggerWithParameters<Guid, string> _cancelTrigger;
    private readonly StateMachine<EntityBatchStatus, Trigger>.TriggerWithParameters<Guid, string> _acceptTrigger;
    private readonly StateMachine<EntityBatchStatus, Trigger>.TriggerWithParameters<Guid, string> _approveTrigger;
    private readonly StateMachine<EntityBatchStatus, Trigger>.TriggerWithParameters<EntityBatchRowStats> _completeTrigger;

    private readonly StateMachine<EntityBatchStatus, Trigger> _machine;
    private readonly EntityBatch _entityBatch;
    private readonly IClock _clock;
    private readonly IBackgroundJobManager _backgroundJobManager;
    private readonly IEntityBatchRowRepository _rowRepository;
    private readonly IEntityBatchChangeRecordRepository _changeRecordRepository;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<EntityBatchWorkflow> logger;

    /// <summary>
    /// This is the reason the state mutator hands to SetStatus. Accept, Approve, Cancel and Reject
    /// set it just before firing. Nothing resets it, so any later transition passes on the last
    /// stored value.
    /// </summary>
    private string _reason;
    private Guid _userId;

    public EntityBatchWorkflow(EntityBatch entityBatch, IClock clock, IBackgroundJobManager backgroundJobManager,
        IEntityBatchRowRepository rowRepository, IEntityBatchChangeRecordRepository changeRecordRepository,
        ICurrentUser currentUser, ILogger<EntityBatchWorkflow> logger)
    {
        _entityBatch = entityBatch;
        _clock = clock;
        _backgroundJobManager = backgroundJobManager;
        _rowRepository = rowRepository;
        _changeRecordRepository = changeRecordRepository;
        _currentUser = currentUser;
        this.logger = logger;
        // This is external state storage: the machine holds no status of its own. A workflow built
        // around a stored batch therefore resumes from that batch's current Status.
        _machine = new StateMachine<EntityBatchStatus, Trigger>(() => entityBatch.Status, s =>
            entityBatch.SetStatus(s, _reason)
        );
        _importTrigger = _machine.SetTriggerParameters<string, string>(Trigger.Import);
        _completeParseTrigger = _machine.SetTriggerParameters<bool, string>(Trigger.CompleteParse);
        _rejectTrigger = _machine.SetTriggerParameters<Guid, string>(Trigger.Reject);
        _cancelTrigger = _machine.SetTriggerParameters<Guid, string>(Trigger.Cancel);
        _acceptTrigger = _machine.SetTriggerParameters<Guid, string>(Trigger.Accept);
        _approveTrigger = _machine.SetTriggerParameters<Guid, string>(Trigger.Approve);
        _completeTrigger = _machine.SetTriggerParameters<EntityBatchRowStats>(Trigger.Complete);

        // Root of the upload and parse states. Import is permitted here, and Parsing and
        // ParsingFailed inherit it as substates, so a new file can be imported from any of them.
        // The ClearData entry action runs only when the state is entered by that trigger, which
        // comes from ParsingSucceed.
        _machine.Configure(EntityBatchStatus.Unspecified)
            .OnEntryFromAsync(Trigger.ClearData, ClearDataAsync, "ClearData")
            .Permit(Trigger.Import, EntityBatchStatus.Uploaded);

        // Re-importing re-enters Uploaded, which runs OnImported again with the new file.
        // CompleteParse may fire straight from here. Its bool argument picks the target, and
        // exactly one of the two guards holds for any value.
        _machine.Configure(EntityBatchStatus.Uploaded)
            .SubstateOf(EntityBatchStatus.Unspecified)
            .PermitReentry(Trigger.Import)
            .OnEntryFrom(_importTrigger, OnImported, "OnImported")
            .Permit(Trigger.Parse, EntityBatchStatus.Parsing)
            .PermitIf(_completeParseTrigger, EntityBatchStatus.ParsingSucceed, (result, token) => result,
                "Parse success")
            .PermitIf(_completeParseTrigger, EntityBatchStatus.ParsingFailed, (result, token) => result == false,
                "Parse failed");

        // Parsing can restart itself, and completion follows the same true/false split as from
        // Uploaded.
        _machine.Configure(EntityBatchStatus.Parsing)
            .SubstateOf(EntityBatchStatus.Unspecified)
            .PermitReentry(Trigger.Parse)
            .PermitIf(_completeParseTrigger, EntityBatchStatus.ParsingSucceed, (result, token) => result,
                "Parse success")
            .PermitIf(_completeParseTrigger, EntityBatchStatus.ParsingFailed, (result, token) => result == false,
                "Parse failed");

        // Keeps the invalid-rows token that arrives with a false result; Parse retries from here.
        _machine.Configure(EntityBatchStatus.ParsingFailed)
            .SubstateOf(EntityBatchStatus.Unspecified)
            .OnEntryFrom(_completeParseTrigger, OnParseFailed, "OnParseFailed")
            .Permit(Trigger.Parse, EntityBatchStatus.Parsing);

        // ParsingSucceed is not a substate of Unspecified, so Import no longer applies. ClearData
        // goes back to Unspecified, whose entry action then deletes the parsed rows.
        _machine.Configure(EntityBatchStatus.ParsingSucceed)
            .Permit(Trigger.ClearData, EntityBatchStatus.Unspecified)
            .Permit(Trigger.Submit, EntityBatchStatus.Submitted);

        _machine.Configure(EntityBatchStatus.Submitted)
            .Permit(Trigger.Cancel, EntityBatchStatus.Cancelled)
            .Permit(Trigger.Reject, EntityBatchStatus.Rejected)
            .Permit(Trigger.Accept, EntityBatchStatus.Accepted);

        // Grouping superstate with no triggers. IsInStatus(Underway) is true while the batch is
        // Accepted, Approved or Waiting.
        _machine.Configure(EntityBatchStatus.Underway);

        _machine.Configure(EntityBatchStatus.Accepted)
            .SubstateOf(EntityBatchStatus.Underway)
            .OnEntryFrom(_acceptTrigger, OnAccept, "OnAccept")
            .Permit(Trigger.Cancel, EntityBatchStatus.Cancelled)
            .Permit(Trigger.Reject, EntityBatchStatus.Rejected)
            .Permit(Trigger.Approve, EntityBatchStatus.Approved);

        // Schedule and Start lead to the same Waiting state. Entering Approved records the
        // approver and then approves the batch's rows.
        _machine.Configure(EntityBatchStatus.Approved)
            .SubstateOf(EntityBatchStatus.Underway)
            .OnEntryFromAsync(_approveTrigger, OnApprovedAsync, "OnApproved")
            .Permit(Trigger.Cancel, EntityBatchStatus.Cancelled)
            .Permit(Trigger.Schedule, EntityBatchStatus.Waiting)
            .Permit(Trigger.Start, EntityBatchStatus.Waiting);

        // Every entry into Waiting, by Schedule or by Start, queues the batch's rows. Complete
        // picks the exit from the stats. Total 10 with Queued 2 is not completed and goes to
        // Stopped. Succeed 10 goes to Completed, Failed 10 goes to Failed, and Succeed 7 with
        // Failed 3 goes to Waved. Null stats fail IsCompleted and so go to Stopped.
        _machine.Configure(EntityBatchStatus.Waiting)
            .SubstateOf(EntityBatchStatus.Underway)
            .OnEntryAsync(EnqueueJobAsync, "EnqueueJob")
            .Permit(Trigger.Cancel, EntityBatchStatus.Stopped)
            .PermitIf(_completeTrigger, EntityBatchStatus.Stopped, s => s.IsCompleted() == false, "Not Completed")
            .PermitIf(_completeTrigger, EntityBatchStatus.Waved,
                s => s.IsPartiallySuccess(),
                "Completed with partially success")
            .PermitIf(_completeTrigger, EntityBatchStatus.Failed,
                s => s.IsAllFailed(),
                "Failed")
            .PermitIf(_completeTrigger, EntityBatchStatus.Completed,
                s => s.IsAllSuccess(),
                "Success");

        // Terminal grouping: no trigger is permitted in ShutDown or its substates, so any public
        // action on a finished batch throws.
        _machine.Configure(EntityBatchStatus.ShutDown);

        _machine.Configure(EntityBatchStatus.Rejected)
            .SubstateOf(EntityBatchStatus.ShutDown)
            .OnEntryFrom(_rejectTrigger, OnRejected, "OnRejected");

        _machine.Configure(EntityBatchStatus.Cancelled)
            .SubstateOf(EntityBatchStatus.ShutDown)
            .OnEntryFrom(_cancelTrigger, OnCancelled, "OnCancelled");

        // Stopped is reached by Cancel from Waiting or by a Complete whose stats are not
        // completed. Its entry action cancels the remaining rows and flags the batch as completed.
        _machine.Configure(EntityBatchStatus.Stopped)
            .SubstateOf(EntityBatchStatus.ShutDown)
            .OnEntryAsync(CancelRowsAsync, "CancelRows");

        _machine.Configure(EntityBatchStatus.Completed)
            .SubstateOf(EntityBatchStatus.ShutDown);

        _machine.Configure(EntityBatchStatus.Waved)
            .SubstateOf(EntityBatchStatus.ShutDown);

        _machine.Configure(EntityBatchStatus.Failed)
            .SubstateOf(EntityBatchStatus.ShutDown);

        // This handler runs after every transition, re-entries included. Because of the async
        // entry actions and this async handler, the machine must be fired with FireAsync, which
        // every public action does.
        _machine.OnTransitionedAsync(OnTransitionedAsync);
    }

    /// <summary>
    /// Writes one change record per transition. The user is taken from the first argument when it
    /// is a Guid, otherwise from the current user. The reason is taken from the second argument
    /// when it is a string. For Import and CompleteParse, that second string is the file token or
    /// the invalid-rows token.
    /// </summary>
    protected virtual async Task OnTransitionedAsync(StateMachine<EntityBatchStatus, Trigger>.Transition transition)
    {
        Guid? userId = null;
        string reason = null;
        if (transition.Parameters.Length > 0 && transition.Parameters[0] is Guid id)
        {
            userId = id;
        }

        if (transition.Parameters.Length > 1 &&
            transition.Parameters[1] is string reasonText)
        {
            reason = reasonText;
        }

        await _changeRecordRepository.InsertAsync(new EntityBatchChangeRecord(_entityBatch.Id, transition.Source,
            transition.Destination,
            reason, userId ?? _currentUser.Id, _entityBatch.EntityVersion)
        {
            CreationTime = _clock.Now
        }).ConfigureAwait(false);
    }

    protected virtual async Task EnqueueJobAsync()
    {
        await QueueRowsAsync().ConfigureAwait(false);
    }

    protected virtual async Task QueueRowsAsync()
    {
        logger.LogDebug("EntityBatch: begin queue rows {Id} {EntityName} {Name}", _entityBatch.Id, _entityBatch.EntityName,
            _entityBatch.Name);
        await _rowRepository.QueueAsync(_entityBatch.Id).ConfigureAwait(false);
        logger.LogDebug("EntityBatch: end queue rows {Id} {EntityName} {Name}", _entityBatch.Id, _entityBatch.EntityName,
            _entityBatch.Name);
    }

    protected virtual async Task ApproveRowsAsync()
    {
        logger.LogDebug("EntityBatch: begin approve rows {Id} {EntityName} {Name}", _entityBatch.Id,
            _entityBatch.EntityName,
            _entityBatch.Name);
        await _rowRepository.ApproveAsync(_entityBatch.Id).ConfigureAwait(false);
        logger.LogDebug("EntityBatch: end approve rows {Id} {EntityName} {Name}", _entityBatch.Id,
            _entityBatch.EntityName,
            _entityBatch.Name);
    }

    protected virtual async Task DeleteRowsAsync()
    {
        logger.LogDebug("EntityBatch: begin delete rows {Id} {EntityName} {Name}", _entityBatch.Id,
            _entityBatch.EntityName,
            _entityBatch.Name);
        await _rowRepository.DeleteAsync(_entityBatch.Id).ConfigureAwait(false);
        logger.LogDebug("EntityBatch: end delete rows {Id} {EntityName} {Name}", _entityBatch.Id,
            _entityBatch.EntityName,
            _entityBatch.Name);
    }

    protected virtual async Task CancelRowsAsync()
    {
        logger.LogDebug("EntityBatch: begin cancel rows {Id} {EntityName} {Name}", _entityBatch.Id,
            _entityBatch.EntityName,
            _entityBatch.Name);
        // Rows are cancelled with the fixed reason Interrupted, whether the batch stopped through
        // Cancel or through an incomplete Complete.
        await _rowRepository.CancelAsync(_entityBatch.Id, "Interrupted").ConfigureAwait(false);
        logger.LogDebug("EntityBatch: end cancel rows {Id} {EntityName} {Name}", _entityBatch.Id,
            _entityBatch.EntityName,
            _entityBatch.Name);
        // The flag is set only after the repository call returns, so a cancel that throws leaves
        // it unset.
        _entityBatch.IsCompleted = true;
    }

    protected virtual void OnImported(string fileName, string fileToken)
    {
        _entityBatch.SetFile(fileName, fileToken);
    }

    /// <summary>
    /// This runs only on entry to ParsingFailed, whose guard admits only a false result, so result
    /// is always false here.
    /// </summary>
    protected virtual void OnParseFailed(bool result, string invalidRowsToken)
    {
        _entityBatch.SetInvalidRowsToken(invalidRowsToken);
    }

    /// <summary>
    /// The reason is not stored here; it reaches the batch through _reason and the change record.
    /// </summary>
    protected virtual void OnAccept(Guid userId, string reason)
    {
        _entityBatch.ReviewerId = userId;
        _entityBatch.ReviewedTime = _clock.Now;
    }

    protected virtual async Task ClearDataAsync()
    {
        await DeleteRowsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The approver fields are set before the rows are approved, so they are already set if that
    /// call throws.
    /// </summary>
    protected virtual async Task OnApprovedAsync(Guid userId, string reason)
    {
        _entityBatch.ApproverId = userId;
        _entityBatch.ApprovedTime = _clock.Now;
        await ApproveRowsAsync().ConfigureAwait(false);
    }

    protected virtual void OnRejected(Guid userId, string reason)
    {
    }

    protected virtual void OnCancelled(Guid userId, string reason)
    {
    }

    public enum Trigger
    {
        Import,
        ClearData,
        Parse,
        CompleteParse,

        Submit,
        Accept,
        Approve,
        /// <summary>
        /// Moves an approved batch to Waiting; it runs once its ScheduleTime has come.
        /// </summary>
        Schedule,
        /// <summary>
        /// Moves an approved batch to Waiting in the same way as Schedule.
        /// </summary>
        Start,
        /// <summary>
        /// Fired with row stats while the batch is Waiting; the stats choose the exit state.
        /// </summary>
        Complete,
        Cancel,
        Reject
    }

    /// <summary>
    /// Checking up front means an invalid action throws the domain exception with the batch id, its
    /// current status and the trigger name.
    /// </summary>
    protected virtual void CheckTriggerAction(Trigger action)
    {
        if (_machine.CanFire(action) == false)
        {
            throw new EntityBatchInvalidStatusException(_entityBatch.Id, _entityBatch.Status, $"{action}");
        }
    }

    /// <summary>
    /// Returns the triggers that the machine accepts from the batch's current status.
    /// </summary>
    public IEnumerable<Trigger> GetPermittedActions()
    {
        return _machine.GetPermittedTriggers();
    }

    public async Task ImportAsync(Guid userId, string fileName, string fileToken)
    {
        CheckTriggerAction(Trigger.Import);
        await _machine.FireAsync(_importTrigger, fileName, fileToken).ConfigureAwait(false);
    }

    public async Task ClearDataAsync(Guid userId)
    {
        CheckTriggerAction(Trigger.ClearData);
        await _machine.FireAsync(Trigger.ClearData).ConfigureAwait(false);
    }

    public async Task ParseAsync(Guid userId)
    {
        CheckTriggerAction(Trigger.Parse);
        await _machine.FireAsync(Trigger.Parse).ConfigureAwait(false);
    }

    public async Task CompleteParseAsync(Guid userId, bool result, string invalidRowsToken)
    {
        CheckTriggerAction(Trigger.CompleteParse);
        await _machine.FireAsync(_completeParseTrigger, result, invalidRowsToken).ConfigureAwait(false);
    }

    public async Task SubmitAsync(Guid userId)
    {
        CheckTriggerAction(Trigger.Submit);
        await _machine.FireAsync(Trigger.Submit).ConfigureAwait(false);
    }

    public async Task AcceptAsync(Guid userId, string reason)
    {
        CheckTriggerAction(Trigger.Accept);
        // _reason must be set before firing, because the state mutator passes it to SetStatus
        // during the transition.
        _reason = reason;
        await _machine.FireAsync(_acceptTrigger, userId, reason).ConfigureAwait(false);
    }

    public async Task ApproveAsync(Guid userId, string reason)
    {
        CheckTriggerAction(Trigger.Approve);
        _reason = reason;
        await _machine.FireAsync(_approveTrigger, userId, reason).ConfigureAwait(false);
    }

    public async Task ScheduleAsync()
    {
        CheckTriggerAction(Trigger.Schedule);
        await _machine.FireAsync(Trigger.Schedule).ConfigureAwait(false);
    }

    public async Task StartAsync()
    {
        CheckTriggerAction(Trigger.Start);
        await _machine.FireAsync(Trigger.Start).ConfigureAwait(false);
    }

    public async Task CancelAsync(Guid userId, string reason)
    {
        CheckTriggerAction(Trigger.Cancel);
        _reason = reason;
        await _machine.FireAsync(_cancelTrigger, userId, reason).ConfigureAwait(false);
    }

    public async Task RejectAsync(Guid userId, string reason)
    {
        CheckTriggerAction(Trigger.Reject);
        _reason = reason;
        await _machine.FireAsync(_rejectTrigger, userId, reason).ConfigureAwait(false);
    }


    public async Task CompleteAsync(EntityBatchRowStats stats)
    {
        CheckTriggerAction(Trigger.Complete);
        // The stats are the only argument, so the change record gets no reason and uses the
        // current user.
        await _machine.FireAsync(_completeTrigger, stats).ConfigureAwait(false);
    }

    public string GetDotGraph()
    {
        // Renders the configured states and transitions as a DOT graph through Stateless.Graph.
        return UmlDotGraph.Format(_machine.GetInfo());
    }

    public string GetMermaidGraph()
    {
        // Renders the same configuration as a Mermaid graph.
        return MermaidGraph.Format(_machine.GetInfo());
    }

    public bool IsInStatus(EntityBatchStatus status)
    {
        // IsInState also matches superstates, so asking for ShutDown returns true in any terminal
        // state.
        return _machine.IsInState(status);
    }
}
