/*
 * Defines the Entity Framework Core mapping for the application's SQLite database and guards every
 * save. OnModelCreating sets the unique and lookup indexes, the foreign-key delete rules, the
 * check constraints and the double conversions for money and quantity columns. Both SaveChanges
 * overloads follow the same sequence: note whether any operational entity is being written,
 * authorize the pending batch, save, and then raise the static change event. Authorization reads
 * the license state, the session's user state and the persisted user row. An unauthenticated
 * session can make one narrow write, a password change, inside a scope opened by
 * BeginAuthorizedPasswordMutation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using PribeVo.Core.Licensing;
using PribeVo.Core.Security;
using PribeVo.Core.Models;

namespace PribeVo.Data;

public sealed class AppDbContext : DbContext
{
    private readonly ILicenseAccessState _licenseAccessState;
    private readonly IUserAccessState _userAccessState;
    private readonly bool _allowUnauthenticatedInitialization;
    /// <summary>
    /// Holds the user id while a recovery scope is open and is null otherwise.
    /// BeginAuthorizedPasswordMutation sets it, RecoveryScope.Dispose clears it, and the
    /// unauthenticated branch of the write check is the only place it is read.
    /// </summary>
    private int? _authorizedRecoveryAdminId;
    /// <summary>
    /// The event is static, so every context instance raises it and handlers receive no sender. It
    /// fires only after a save that wrote at least one row, and only if that save touched a
    /// Student, Payment, Lesson, Exam, Instructor or Vehicle.
    /// </summary>
    public static event EventHandler? OperationalDataChanged;


    public AppDbContext(
        DbContextOptions<AppDbContext> options,
        ILicenseAccessState licenseAccessState,
        IUserAccessState userAccessState,
        bool allowUnauthenticatedInitialization = false)
        : base(options)
    {
        _licenseAccessState = licenseAccessState;
        _userAccessState = userAccessState;
        // When this flag is true, business writes skip the authentication and per-user permission
        // checks. Only the license read-only check still applies.
        _allowUnauthenticatedInitialization = allowUnauthenticatedInitialization;
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access and does not cache the set.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Student> Students => Set<Student>();
    public DbSet<Instructor> Instructors => Set<Instructor>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    public DbSet<Lesson> Lessons => Set<Lesson>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<PaymentProofRecord> PaymentProofRecords => Set<PaymentProofRecord>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<Exam> Exams => Set<Exam>();
    public DbSet<PermitType> PermitTypes => Set<PermitType>();
    public DbSet<DrivingQuestion> DrivingQuestions => Set<DrivingQuestion>();
    public DbSet<CandidateCallLog> CandidateCallLogs => Set<CandidateCallLog>();
    public DbSet<MobileContactActionReceipt> MobileContactActionReceipts => Set<MobileContactActionReceipt>();
    public DbSet<MobileContactSyncState> MobileContactSyncStates => Set<MobileContactSyncState>();
    public DbSet<MobileDocumentCaptureApplicationReceipt> MobileDocumentCaptureApplicationReceipts => Set<MobileDocumentCaptureApplicationReceipt>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<VehicleMileageEntry> VehicleMileageEntries => Set<VehicleMileageEntry>();
    public DbSet<VehicleMaintenanceRecord> VehicleMaintenanceRecords => Set<VehicleMaintenanceRecord>();
    public DbSet<VehicleFuelEntry> VehicleFuelEntries => Set<VehicleFuelEntry>();
    public DbSet<VehicleDocument> VehicleDocuments => Set<VehicleDocument>();
    public DbSet<VehicleIncident> VehicleIncidents => Set<VehicleIncident>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<User>()
            .HasIndex(user => user.UserName)
            .IsUnique();

        modelBuilder.Entity<User>()
            .HasIndex(user => user.PublicId)
            .IsUnique();

        modelBuilder.Entity<User>()
            .HasIndex(user => user.MobileTeamMemberId);

        // Roles are persisted as strings instead of being hard-coded into integer indexes.
        modelBuilder.Entity<User>()
            .Property(user => user.Role)
            .HasConversion<string>();

        modelBuilder.Entity<Student>()
            .HasIndex(student => student.RegistrationNumber)
            .IsUnique();

        modelBuilder.Entity<Instructor>()
            .HasIndex(instructor => instructor.PublicId)
            .IsUnique();

        // These money columns are stored as double. Values are rounded to double precision on
        // save, and the database compares and sums them as floating-point numbers.
        modelBuilder.Entity<Student>()
            .Property(student => student.BasePrice)
            .HasConversion<double>();

        modelBuilder.Entity<Student>()
            .Property(student => student.ReductionAmount)
            .HasConversion<double>();

        modelBuilder.Entity<Student>()
            .Property(student => student.FinalPrice)
            .HasConversion<double>();

        modelBuilder.Entity<Student>()
            .Property(student => student.PaidAmount)
            .HasConversion<double>();

        modelBuilder.Entity<Payment>()
            .Property(payment => payment.Amount)
            .HasConversion<double>();

        modelBuilder.Entity<PaymentProofRecord>(proof =>
        {
            // A SHA-256 digest written as hex is exactly 64 characters. The check constraint below
            // also rejects any character outside 0-9 and A-F. GLOB is case-sensitive, so a
            // lowercase digest such as "ab12…" fails on insert and callers must store it
            // uppercased.
            proof.Property(record => record.FileSha256)
                .HasMaxLength(64)
                .IsRequired();

            proof.Property(record => record.TransactionReferenceKey)
                .HasMaxLength(96);

            proof.Property(record => record.DetectedAmount)
                .HasConversion<double>();

            proof.Property(record => record.DetectedMethod)
                .HasMaxLength(32);

            proof.Property(record => record.IntelligenceVersion)
                .HasMaxLength(64);

            proof.Property(record => record.AcceptedBy)
                .HasMaxLength(128);

            // Because this index is unique, a second proof record for the same file content fails
            // at the database.
            proof.HasIndex(record => record.FileSha256)
                .IsUnique();

            proof.HasIndex(record => record.TransactionReferenceKey);
            proof.HasIndex(record => record.StudentId);
            proof.HasIndex(record => record.PaymentId);
            proof.HasIndex(record => record.AcceptedAtUtc);

            proof.ToTable(table =>
            {
                table.HasCheckConstraint(
                    "CK_PaymentProofRecords_FileSha256",
                    "length(FileSha256) = 64 AND FileSha256 NOT GLOB '*[^0-9A-F]*'");
                // MatchScore must stay between 0 and 100 inclusive. DetectedAmount may be null,
                // but otherwise it cannot be negative.
                table.HasCheckConstraint(
                    "CK_PaymentProofRecords_MatchScore",
                    "MatchScore >= 0 AND MatchScore <= 100");
                table.HasCheckConstraint(
                    "CK_PaymentProofRecords_DetectedAmount",
                    "DetectedAmount IS NULL OR DetectedAmount >= 0");
            });
        });

        modelBuilder.Entity<Expense>()
            .Property(expense => expense.Amount)
            .HasConversion<double>();

        modelBuilder.Entity<PermitType>()
            .HasIndex(permit => permit.Category)
            .IsUnique();

        modelBuilder.Entity<PermitType>()
            .Property(permit => permit.BasePrice)
            .HasConversion<double>();

        modelBuilder.Entity<DrivingQuestion>()
            .HasIndex(question => question.SourceKey)
            .IsUnique();

        modelBuilder.Entity<CandidateCallLog>()
            .HasIndex(call => call.StudentId);

        // Restrict means a Student cannot be deleted while any payment, proof, lesson, exam or
        // call log still references it. Those rows have to be removed or reassigned first.
        modelBuilder.Entity<Payment>()
            .HasOne<Student>()
            .WithMany()
            .HasForeignKey(payment => payment.StudentId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<PaymentProofRecord>()
            .HasOne<Student>()
            .WithMany()
            .HasForeignKey(proof => proof.StudentId)
            .OnDelete(DeleteBehavior.Restrict);

        // Preserve audit identity when a linked payment row is ever removed.
        modelBuilder.Entity<PaymentProofRecord>()
            .HasOne<Payment>()
            .WithMany()
            .HasForeignKey(proof => proof.PaymentId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<Lesson>()
            .HasOne<Student>()
            .WithMany()
            .HasForeignKey(lesson => lesson.StudentId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Lesson>()
            .HasOne<Instructor>()
            .WithMany()
            .HasForeignKey(lesson => lesson.InstructorId)
            .OnDelete(DeleteBehavior.Restrict);

        // Vehicle availability is non-critical context. Deleting a vehicle
        // clears the optional reference instead of removing the lesson.
        modelBuilder.Entity<Lesson>()
            .HasOne<Vehicle>()
            .WithMany()
            .HasForeignKey(lesson => lesson.VehicleId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<Exam>()
            .HasOne<Student>()
            .WithMany()
            .HasForeignKey(exam => exam.StudentId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CandidateCallLog>()
            .HasOne<Student>()
            .WithMany()
            .HasForeignKey(call => call.StudentId)
            .OnDelete(DeleteBehavior.Restrict);

        // This unique index rejects a second receipt with the same ExternalActionId at insert
        // time.
        modelBuilder.Entity<MobileContactActionReceipt>()
            .HasIndex(receipt => receipt.ExternalActionId)
            .IsUnique();

        modelBuilder.Entity<MobileContactActionReceipt>()
            .HasIndex(receipt => receipt.ServerSequence);

        // The receipt links to at most one call log and each call log has at most one receipt.
        // When the call log is deleted, the link is set to null instead of deleting the receipt.
        modelBuilder.Entity<MobileContactActionReceipt>()
            .HasIndex(receipt => receipt.CandidateCallLogId)
            .IsUnique();

        modelBuilder.Entity<MobileContactActionReceipt>()
            .HasOne<CandidateCallLog>()
            .WithOne()
            .HasForeignKey<MobileContactActionReceipt>(receipt => receipt.CandidateCallLogId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<MobileContactSyncState>()
            .HasIndex(state => state.SourceSnapshotId)
            .IsUnique();

        modelBuilder.Entity<MobileDocumentCaptureApplicationReceipt>(receipt =>
        {
            receipt.Property(item => item.CaptureId)
                .HasMaxLength(80)
                .IsRequired();

            receipt.Property(item => item.BatchId)
                .HasMaxLength(80)
                .IsRequired();

            receipt.Property(item => item.ContentSha256)
                .HasMaxLength(64)
                .IsRequired();

            receipt.HasIndex(item => item.CaptureId)
                .IsUnique();

            // Each position inside a batch can be recorded only once. The unique index on
            // CaptureId separately blocks the same capture from appearing twice.
            receipt.HasIndex(item => new { item.BatchId, item.BatchItemIndex })
                .IsUnique();

            receipt.HasIndex(item => item.BatchId);
            receipt.HasIndex(item => item.CandidateId);
        });

        // Lists and audit-purge decisions filter and sort by CreatedAt; without
        // these, SQLite would scan and sort the whole journal on every load as
        // it grows over a day of office use.
        modelBuilder.Entity<AuditLog>()
            .HasIndex(log => log.CreatedAt);

        modelBuilder.Entity<AuditLog>()
            .HasIndex(log => log.ModuleKey);

        // The human review surface is ordered newest-first through an opaque
        // created-event/id cursor. These covering indexes keep unfiltered and
        // module-filtered report lists bounded without changing append-event
        // semantics or retention behavior.
        modelBuilder.Entity<AuditLog>()
            .HasIndex(log => new { log.CreatedAt, log.Id });

        modelBuilder.Entity<AuditLog>()
            .HasIndex(log => new { log.ModuleKey, log.CreatedAt });

        // The user-name report filter uses this as a covering opaque-cursor
        // index instead of scanning or sorting the journal in application memory.
        modelBuilder.Entity<AuditLog>()
            .HasIndex(log => new { log.UserName, log.CreatedAt });

        // These per-vehicle indexes serve the child tables. The cascade rules below delete all of
        // a vehicle's mileage, maintenance, fuel, document and incident rows along with the
        // vehicle.
        modelBuilder.Entity<VehicleMileageEntry>()
            .HasIndex(entry => entry.VehicleId);

        modelBuilder.Entity<VehicleMaintenanceRecord>()
            .HasIndex(entry => entry.VehicleId);

        modelBuilder.Entity<VehicleFuelEntry>()
            .HasIndex(entry => entry.VehicleId);

        modelBuilder.Entity<VehicleDocument>()
            .HasIndex(entry => entry.VehicleId);

        modelBuilder.Entity<VehicleIncident>()
            .HasIndex(entry => entry.VehicleId);

        modelBuilder.Entity<VehicleMileageEntry>()
            .HasOne<Vehicle>()
            .WithMany()
            .HasForeignKey(entry => entry.VehicleId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<VehicleMaintenanceRecord>()
            .HasOne<Vehicle>()
            .WithMany()
            .HasForeignKey(entry => entry.VehicleId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<VehicleFuelEntry>()
            .HasOne<Vehicle>()
            .WithMany()
            .HasForeignKey(entry => entry.VehicleId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<VehicleDocument>()
            .HasOne<Vehicle>()
            .WithMany()
            .HasForeignKey(entry => entry.VehicleId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<VehicleIncident>()
            .HasOne<Vehicle>()
            .WithMany()
            .HasForeignKey(entry => entry.VehicleId)
            .OnDelete(DeleteBehavior.Cascade);

        // Vehicle costs and fuel liters are stored as double, just like the student and payment
        // amounts.
        modelBuilder.Entity<VehicleMaintenanceRecord>()
            .Property(entry => entry.Cost)
            .HasConversion<double>();

        modelBuilder.Entity<VehicleFuelEntry>()
            .Property(entry => entry.Liters)
            .HasConversion<double>();

        modelBuilder.Entity<VehicleFuelEntry>()
            .Property(entry => entry.Cost)
            .HasConversion<double>();

        modelBuilder.Entity<VehicleIncident>()
            .Property(entry => entry.Cost)
            .HasConversion<double>();
    }

    public override int SaveChanges()
    {
        // This must be computed before base.SaveChanges. After a successful save, added and
        // modified entries become Unchanged and deleted ones Detached, so the same check
        // afterwards would find nothing.
        var operationalChanges = HasOperationalProjectionWrites();
        // Authorization runs before anything is sent to the database. If it throws, the save is
        // abandoned and nothing is written.
        EnsureWritesAreAllowed();
        var result = base.SaveChanges();
        if (result > 0 && operationalChanges)
        {
            NotifyOperationalDataChanged();
        }

        return result;
    }

    /// <summary>
    /// This mirrors SaveChanges but loads the current user asynchronously. Because of
    /// ConfigureAwait(false), the change event may be raised on a thread-pool thread, so UI
    /// handlers must marshal back themselves.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        var notifyMobileProjection = HasOperationalProjectionWrites();
        await EnsureWritesAreAllowedAsync(cancellationToken).ConfigureAwait(false);
        var result = await base.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        if (result > 0 && notifyMobileProjection)
        {
            NotifyOperationalDataChanged();
        }

        return result;
    }

    /// <summary>
    /// This counts only Added, Modified or Deleted entries of the six operational types. Changes to
    /// audit rows, users, expenses or vehicle child records do not trigger the event.
    /// </summary>
    private bool HasOperationalProjectionWrites()
        => ChangeTracker.Entries().Any(entry => IsWrite(entry) && IsOperationalProjectionEntity(entry.Entity));

    internal static bool IsOperationalProjectionEntity(object entity)
        => entity is Student or Payment or Lesson or Exam
            or Instructor or Vehicle;

    private static void NotifyOperationalDataChanged()
    {
        if (OperationalDataChanged is not { } changed)
        {
            return;
        }

        // Each handler is called on its own and its exceptions are swallowed, so one failing
        // subscriber cannot stop the rest or undo a save that has already committed.
        foreach (EventHandler handler in changed.GetInvocationList())
        {
            try
            {
                handler(null, EventArgs.Empty);
            }
            catch
            {
                // Durable SQLite changes commit before refresh notifications.
                // Synchronization is best-effort and must not replay writes.
            }
        }
    }


    /// <summary>
    /// Opens a bounded, context-local password-maintenance exception.
    /// </summary>
    public IDisposable BeginAuthorizedPasswordMutation(int userId)
    {
        // Only one scope can be open per context, so a second call before the first is disposed
        // throws. Zero and negative ids are also rejected.
        if (userId <= 0 || _authorizedRecoveryAdminId != null)
        {
            throw new InvalidOperationException("Password mutation scope is invalid.");
        }

        _authorizedRecoveryAdminId = userId;
        return new RecoveryScope(this);
    }

    private void EnsureWritesAreAllowed()
    {
        // A null result means the batch needs no per-user permission check: the save is empty,
        // contains only audit appends, runs in initialization mode, or is an allowed recovery
        // write.
        var writes = GetBusinessWritesRequiringAuthorization();
        if (writes is null)
        {
            return;
        }

        // The user row is loaded with AsNoTracking, so permissions come from the stored values. A
        // tracked User entity with a pending change, such as a raised role, therefore cannot
        // authorize itself.
        var currentUser = LoadAuthoritativeCurrentUser();
        AuthorizeBusinessWrites(writes, currentUser);
    }

    private async Task EnsureWritesAreAllowedAsync(CancellationToken cancellationToken)
    {
        var writes = GetBusinessWritesRequiringAuthorization();
        if (writes is null)
        {
            return;
        }

        var currentUser = await LoadAuthoritativeCurrentUserAsync(cancellationToken).ConfigureAwait(false);
        AuthorizeBusinessWrites(writes, currentUser);
    }

    private EntityEntry[]? GetBusinessWritesRequiringAuthorization()
    {
        var writes = ChangeTracker.Entries()
            .Where(IsWrite)
            .ToArray();

        if (writes.Length == 0)
        {
            return null;
        }

        // Audit rows may only be added. Any pending edit or delete of a journal row rejects the
        // whole batch before the license and login checks run.
        if (writes.Any(entry => entry.Entity is AuditLog
            && entry.State is EntityState.Modified or EntityState.Deleted))
        {
            throw new DataPermissionException("The activity journal is append-only.");
        }

        // A batch made only of new audit rows is allowed even when the license is read-only and
        // nobody is signed in.
        if (writes.All(entry => entry.Entity is AuditLog && entry.State == EntityState.Added))
        {
            return null;
        }

        // Bootstrap and first-user setup intentionally occur before login. Once
        // any account exists, only a valid authenticated administrator passes.
        if (_allowUnauthenticatedInitialization)
        {
            if (_licenseAccessState.IsReadOnly)
            {
                throw new LicenseReadOnlyException(_licenseAccessState.Reason);
            }

            return null;
        }

        if (!_userAccessState.IsAuthenticated)
        {
            if (_licenseAccessState.IsReadOnly)
            {
                throw new LicenseReadOnlyException(_licenseAccessState.Reason);
            }

            // This is the only write an unauthenticated, non-initialization context can make. It
            // requires an open recovery scope and a password-only change to that scope's user.
            if (IsAuthorizedRecoveryWrite(writes))
            {
                return null;
            }

            throw new DataPermissionException("A signed-in local account is required for database changes.");
        }

        if (_licenseAccessState.IsReadOnly)
        {
            throw new LicenseReadOnlyException(_licenseAccessState.Reason);
        }

        // The pattern "is not > 0" is true both for a null id and for zero or negative ids.
        if (_userAccessState.UserId is not > 0)
        {
            throw new DataPermissionException("The signed-in local account could not be verified.");
        }

        // The returned array still includes any added audit rows. They do not trigger any of the
        // later entity-specific demands.
        return writes;
    }

    private User? LoadAuthoritativeCurrentUser()
    {
        // The id cannot be null here, because writes are only returned after the UserId > 0 check.
        var currentUserId = _userAccessState.UserId!.Value;
        return Users.AsNoTracking().SingleOrDefault(user => user.Id == currentUserId);
    }

    private Task<User?> LoadAuthoritativeCurrentUserAsync(CancellationToken cancellationToken)
    {
        var currentUserId = _userAccessState.UserId!.Value;
        return Users.AsNoTracking().SingleOrDefaultAsync(
            user => user.Id == currentUserId,
            cancellationToken);
    }

    /// <summary>
    /// The gate checks against the freshly loaded row through PersistedUserAccessState, not against
    /// the session's cached flags. A permission revoked in the database therefore applies on the
    /// next save.
    /// </summary>
    private void AuthorizeBusinessWrites(EntityEntry[] writes, User? currentUser)
    {
        if (currentUser is null)
        {
            throw new DataPermissionException("The signed-in local account no longer exists.");
        }

        var currentUserId = currentUser.Id;
        // The self-removal check runs before any gate demand, so even an administrator cannot
        // delete or deactivate the account they are signed in with.
        if (IsCurrentAccountRemovalOrDeactivation(writes, currentUserId))
        {
            throw new DataPermissionException("The currently signed-in account cannot be deleted or deactivated.");
        }

        var gate = new OperationAuthorizationGate(
            _licenseAccessState,
            new PersistedUserAccessState(currentUser));

        // One demand covers the whole batch: any added entry requires Create, otherwise Edit. A
        // batch that mixes adds and edits is checked only for Create here.
        gate.Demand(writes.Any(entry => entry.State == EntityState.Added)
            ? AppOperation.Create
            : AppOperation.Edit);

        // Payments, proof records and any Student write that touches a price field require payment
        // rights in addition to Create or Edit.
        if (writes.Any(entry => entry.Entity is Payment or PaymentProofRecord) ||
            writes.Any(IsStudentFinancialWrite))
        {
            gate.Demand(AppOperation.ManagePayments);
        }

        if (writes.Any(entry => entry.Entity is Expense))
        {
            gate.Demand(AppOperation.ManageExpenses);
        }

        // A single deleted entry of any tracked type makes the whole batch require Delete rights.
        if (writes.Any(entry => entry.State == EntityState.Deleted))
        {
            gate.Demand(AppOperation.Delete);
        }

        // Changing one's own password through a User row is exempt; any other User write,
        // including one's own name or role, needs ManageAdministration.
        if (writes.Any(entry => entry.Entity is Instructor or Vehicle or PermitType
            or VehicleMileageEntry or VehicleMaintenanceRecord or VehicleFuelEntry or VehicleDocument or VehicleIncident
            || entry.Entity is User && !IsOwnPasswordWrite(entry, currentUserId)))
        {
            gate.Demand(AppOperation.ManageAdministration);
        }
    }

    /// <summary>
    /// Deactivation counts only when IsActive is marked modified and the new value is false. Other
    /// edits to one's own row are not blocked here.
    /// </summary>
    private static bool IsCurrentAccountRemovalOrDeactivation(
        EntityEntry[] writes,
        int currentUserId)
    {
        return writes.Any(entry => entry.Entity is User user
            && user.Id == currentUserId
            && (entry.State == EntityState.Deleted
                || (entry.State == EntityState.Modified
                    && entry.Property(nameof(User.IsActive)).IsModified
                    && !user.IsActive)));
    }

    /// <summary>
    /// A new student with all four amounts at zero needs only Create. One created with BasePrice
    /// 500 also needs ManagePayments. An entity attached with Update() has every property marked
    /// modified, so it always counts as a financial write.
    /// </summary>
    private static bool IsStudentFinancialWrite(EntityEntry entry)
    {
        if (entry.Entity is not Student entity)
        {
            return false;
        }

        if (entry.State == EntityState.Added)
        {
            return entity.BasePrice != 0 || entity.ReductionAmount != 0
                || entity.FinalPrice != 0 || entity.PaidAmount != 0;
        }

        if (entry.State != EntityState.Modified)
        {
            return false;
        }

        return entry.Property(nameof(Student.BasePrice)).IsModified
            || entry.Property(nameof(Student.ReductionAmount)).IsModified
            || entry.Property(nameof(Student.FinalPrice)).IsModified
            || entry.Property(nameof(Student.PaidAmount)).IsModified;
    }

    private bool IsAuthorizedRecoveryWrite(EntityEntry[] writes)
    {
        if (_authorizedRecoveryAdminId is not { } adminId)
        {
            return false;
        }

        // The batch may contain exactly one User entry, and any other entries must be added audit
        // rows. A second user, or any other entity, disqualifies the recovery write.
        var userWrites = writes.Where(entry => entry.Entity is User).ToArray();
        if (userWrites.Length != 1 || writes.Any(entry =>
            entry.Entity is not User && !(entry.Entity is AuditLog && entry.State == EntityState.Added)))
        {
            return false;
        }

        var user = userWrites[0];
        return user.Entity is User target
            && target.Id == adminId
            && IsPasswordOnlyMutation(user);
    }

    private static bool IsOwnPasswordWrite(EntityEntry entry, int currentUserId)
    {
        return entry.Entity is User user
            && user.Id == currentUserId
            && IsPasswordOnlyMutation(entry);
    }

    /// <summary>
    /// The entry must be Modified and have at least one modified property. Every modified property
    /// must be PasswordHash or MustChangePassword. For example, {PasswordHash} passes, while
    /// {PasswordHash, Role}, an added user, or a user attached with Update() fail.
    /// </summary>
    private static bool IsPasswordOnlyMutation(EntityEntry entry)
    {
        if (entry.State != EntityState.Modified)
        {
            return false;
        }

        var changed = entry.Properties
            .Where(property => property.IsModified)
            .Select(property => property.Metadata.Name)
            .ToArray();
        return changed.Length > 0 &&
            changed.All(name => name is nameof(User.PasswordHash) or nameof(User.MustChangePassword));
    }

    /// <summary>
    /// Dispose clears the owner's recovery id once and then drops its reference, so further Dispose
    /// calls do nothing.
    /// </summary>
    private sealed class RecoveryScope : IDisposable
    {
        private AppDbContext? _owner;
        public RecoveryScope(AppDbContext owner) => _owner = owner;
        public void Dispose()
        {
            if (_owner is null) return;
            _owner._authorizedRecoveryAdminId = null;
            _owner = null;
        }
    }

    /// <summary>
    /// For an Admin role, each capability flag is true regardless of the stored per-user flag.
    /// IsActive and IsViewOnly are still read from the row as stored.
    /// </summary>
    private sealed class PersistedUserAccessState : IUserAccessState
    {
        private readonly User _user;
        private readonly bool _isAdmin;
        public PersistedUserAccessState(User user)
        {
            _user = user;
            _isAdmin = user.Role == Role.Admin;
        }
        public bool IsAuthenticated => true;
        public bool IsActive => _user.IsActive;
        public int? UserId => _user.Id;
        public bool IsAdmin => _isAdmin;
        public bool IsViewOnly => _user.IsViewOnly;
        public bool CanManagePayments => _isAdmin || _user.CanManagePayments;
        public bool CanManageExpenses => _isAdmin || _user.CanManageExpenses;
        public bool CanDeleteRecords => _isAdmin || _user.CanDeleteRecords;
        public bool CanManageBackups => _isAdmin || _user.CanManageBackups;
        public bool CanViewAuditLog => _isAdmin || _user.CanViewAuditLog;
    }

    /// <summary>
    /// Unchanged and Detached entries are not writes, so tracked but unmodified entities never
    /// affect authorization or notifications.
    /// </summary>
    private static bool IsWrite(EntityEntry entry)
    {
        return entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted;
    }
}
