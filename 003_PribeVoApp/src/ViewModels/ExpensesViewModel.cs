/*
 * Loads expenses from the database into a list, filtered by category code and ordered by payment
 * date and then Id, both descending, and pages that list through Pager. New and edit open the form
 * the view supplies, then add or update the row, write an audit entry and reload. Delete asks for
 * confirmation first and follows the same write, audit and reload path. A change of category
 * filter or of UI culture triggers a reload. A version counter lets only the latest load publish
 * its rows and end the busy state, and each load clears the list when the expenses right is
 * missing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Expenses module: the list of expenses, newest first, with a category filter; create, edit and
/// delete through the expense form.
/// </summary>
public sealed partial class ExpensesViewModel : ObservableObject, IWorkspacePagedViewModel
{
    /// <summary>
    /// A new context is created for each load or write and disposed when that operation ends, so no
    /// entity is tracked between operations.
    /// </summary>
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Each LoadAsync takes the next number; a load whose number is no longer the latest drops its
    /// results.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Receives the whole filtered list through OnExpensesChanged each time Expenses is replaced.
    /// </summary>
    public WorkspacePager<ExpenseListItem> Pager { get; } = new();

    /// <summary>
    /// Always replaced with a new collection rather than modified in place, so OnExpensesChanged
    /// runs and the pager, HasExpenses and TotalAmount follow.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ExpenseListItem> expenses = [];

    /// <summary>
    /// Edit and Delete re-evaluate their CanExecute whenever the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(DeleteCommand))]
    private ExpenseListItem? selectedExpense;

    /// <summary>An empty value lists every category.</summary>
    [ObservableProperty]
    private string categoryFilter = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ChoiceOption> categoryFilterOptions = [];

    /// <summary>
    /// A load or write in progress disables Edit and Delete through the same notification.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(DeleteCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public ExpensesViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        // The list starts with the empty "all" entry, which gives the empty filter a label.
        CategoryFilterOptions = new ObservableCollection<ChoiceOption>(BuildCategoryOptions(language, true));
        // List items keep the labels they were built with, so a culture change rebuilds them.
        _language.PropertyChanged += (_, args) =>
        {
            // Only a culture change matters here, because the labels depend on IsRightToLeft.
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture))
                return;

            // A new collection replaces the old one so that bound selectors pick up the relabelled
            // options.
            CategoryFilterOptions = new ObservableCollection<ChoiceOption>(BuildCategoryOptions(language, true));
            // Re-raising CategoryFilter lets the selector find the unchanged code among the new
            // option objects.
            OnPropertyChanged(nameof(CategoryFilter));
            // The load runs without being awaited and rebuilds the category and method labels of
            // every row.
            _ = LoadAsync();
        };
    }

    public ILanguageService Language => _language;
    public bool HasExpenses => Expenses.Count > 0;
    /// <summary>
    /// Sums the whole filtered list, not only the visible page. For example, 1500, 2000 and 500
    /// give 4000.
    /// </summary>
    public decimal TotalAmount => Expenses.Sum(expense => expense.Amount);

    /// <summary>The view supplies the expense form; the commands do nothing while it is null.</summary>
    public Func<ExpenseEditViewModel, Task<bool>>? EditDialogHost { get; set; }

    public void SetPageSize(int value) => Pager.SetPageSize(value);

    /// <summary>
    /// The stored category codes with their labels in the current language. With
    /// <paramref name="includeAll"/>, an empty code for every category comes first.
    /// </summary>
    public static IReadOnlyList<ChoiceOption> BuildCategoryOptions(ILanguageService language, bool includeAll)
    {
        // Right-to-left selects the Arabic label; any other culture selects the French one.
        string Text(string arabic, string french) => language.IsRightToLeft ? arabic : french;
        // The first value of each option is the code stored on the expense and compared by the
        // filter. Only the label changes with the language.
        var options = new List<ChoiceOption>
        {
            new("Carburant", Text("وقود", "Carburant")),
            new("Entretien", Text("صيانة المركبات", "Entretien des véhicules")),
            new("Assurance", Text("تأمين", "Assurance")),
            new("Loyer", Text("كراء", "Loyer")),
            new("Salaires", Text("أجور", "Salaires")),
            new("Factures", Text("فواتير الكهرباء والماء والهاتف", "Électricité, eau et téléphone")),
            new("Fournitures", Text("لوازم مكتبية", "Fournitures")),
            new("Impots", Text("ضرائب ورسوم", "Impôts et taxes")),
            new("Autre", Text("أخرى", "Autre"))
        };
        // Inserted at index 0, the empty code sits above the nine categories, making ten options.
        if (includeAll)
            options.Insert(0, new ChoiceOption(string.Empty, Text("كل الفئات", "Toutes les catégories")));
        return options;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Checked before any query, so a user without the right never reaches the database.
        if (!EnsureCanRead())
            return;

        // The counter is read and incremented before the first await, so a later call always gets
        // a higher number.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var query = db.Expenses.AsNoTracking();
            // An empty filter adds no condition, which lists every category.
            if (!string.IsNullOrEmpty(CategoryFilter))
                query = query.Where(expense => expense.Category == CategoryFilter);
            // Id breaks ties between expenses paid at the same moment, which keeps the order
            // stable between loads.
            var list = await query
                .OrderByDescending(expense => expense.PaidAt)
                .ThenByDescending(expense => expense.Id)
                .ToListAsync();
            // The query was awaited, so the right is checked again before any result is shown.
            if (!EnsureCanRead())
                return;

            // A newer load has started since this one began; its results take precedence.
            if (version != _loadVersion) return;
            // This list has no "all" entry. A stored code that is not in the table falls back to
            // the raw code as its label.
            var categories = BuildCategoryOptions(Language, false);
            Expenses = new ObservableCollection<ExpenseListItem>(list.Select(expense => new ExpenseListItem
            {
                Expense = expense,
                CategoryLabel = categories.FirstOrDefault(option => option.Value == expense.Category)?.Label ?? expense.Category,
                MethodLabel = MethodLabel(expense.Method)
            }));
            // The old item objects are gone, so the selection is found again by Id among the new
            // ones; it becomes null if that expense is no longer listed.
            SelectedExpense = SelectedExpense is null ? null : Expenses.FirstOrDefault(item => item.Id == SelectedExpense.Id);
            // N0 groups thousands with no decimals, so 1234 rows show as 1,234 in a culture that
            // uses commas.
            StatusMessage = $"{list.Count:N0} {Language["ReportsOperations"]}";
        }
        finally
        {
            // An older load that finishes late must not clear the busy state that a newer, still
            // running load has set.
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    /// <summary>
    /// The form opens dated today and paid in cash; the category is left for the user to choose.
    /// </summary>
    [RelayCommand]
    private async Task NewAsync()
    {
        if (!AppPermissionService.CanManageExpenses)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        // "Especes" is the cash code that MethodLabel translates.
        var vm = new ExpenseEditViewModel(_language) { PaidAt = AlgeriaBusinessTime.Today, Method = "Especes" };
        // A missing host, a cancelled dialog or an invalid form each end the command without
        // saving.
        if (EditDialogHost is null || !await EditDialogHost(vm) || !vm.IsValid)
            return;

        await SaveAsync(vm.ToEntity());
    }

    private bool CanEdit() => SelectedExpense is not null && !IsBusy && AppPermissionService.CanManageExpenses;
    /// <summary>
    /// Deletion needs the delete right on top of the expenses right.
    /// </summary>
    private bool CanDelete() => CanEdit() && AppPermissionService.CanDeleteRecords;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedExpense is null || EditDialogHost is null)
            return;

        // The form is filled from the entity held by the selected list item.
        var vm = ExpenseEditViewModel.FromEntity(SelectedExpense.Expense, _language);
        if (!await EditDialogHost(vm) || !vm.IsValid)
            return;

        await SaveAsync(vm.ToEntity());
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        if (SelectedExpense is null)
            return;

        // Captured before the dialog so that the audit entry describes the row that was confirmed.
        var expense = SelectedExpense.Expense;
        if (PribeVoMessageBox.Show(string.Format(Language["DeleteRecordConfirm"], expense.Description), Language["Delete"],
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;
        // The confirmation blocks until answered, so the rights are checked again before writing.
        if (!AppPermissionService.CanManageExpenses || !AppPermissionService.CanDeleteRecords)
            return;

        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // The row is fetched by Id into this context so that Remove can mark it deleted.
            db.Expenses.Remove(await db.Expenses.SingleAsync(item => item.Id == expense.Id));
            await db.SaveChangesAsync();
            // The audit is written only after the delete is saved. For example, 2500 in category
            // Carburant is recorded as "2,500 DA - Carburant".
            await AuditLogService.RecordAsync(_dbContextFactory, "expense_deleted", "expenses", expense.Description, expense.Id,
                $"{expense.Amount:N0} DA - {expense.Category}");
            SelectedExpense = null;
            StatusMessage = Language["Delete"];
            // LoadAsync manages IsBusy itself; the finally block below sets it to false again
            // afterwards.
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync(Expense expense)
    {
        IsBusy = true;
        // An Id of 0 marks a new expense. Once it is saved, the database-assigned Id is what the
        // audit entry and the reselection below use.
        var isNew = expense.Id == 0;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            if (isNew) db.Expenses.Add(expense);
            else db.Expenses.Update(expense);
            await db.SaveChangesAsync();
            await AuditLogService.RecordAsync(_dbContextFactory, isNew ? "expense_created" : "expense_updated", "expenses",
                expense.Description, expense.Id, $"{expense.Amount:N0} DA - {expense.Category} - {expense.Method}");
            await LoadAsync();
            // The reload replaced the items, so the saved expense is selected again by its Id.
            SelectedExpense = Expenses.FirstOrDefault(item => item.Id == expense.Id);
            // Set after the reload because LoadAsync overwrites StatusMessage with the row count.
            StatusMessage = Language["Save"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Maps stored payment codes to localized labels; an unknown code is shown as it is stored.
    /// </summary>
    private string MethodLabel(string method) => method switch
    {
        "Especes" => Language["Cash"],
        "CCP" => Language["Ccp"],
        "Virement" => Language["Transfer"],
        "Carte" => Language["Card"],
        "Autre" => Language["Other"],
        _ => method
    };

    /// <summary>
    /// Users without the expenses right see nothing: loaded data is cleared.
    /// </summary>
    private bool EnsureCanRead()
    {
        // Loading requires only the expenses right; the delete right is checked separately by
        // DeleteAsync.
        if (AppPermissionService.CanManageExpenses)
            return true;

        SelectedExpense = null;
        // Assigning a new empty collection also empties the pager and resets HasExpenses and
        // TotalAmount.
        Expenses = [];
        StatusMessage = Language["PermissionDenied"];
        return false;
    }

    /// <summary>
    /// Each filter change starts a reload that is not awaited; the version counter keeps only the
    /// last one.
    /// </summary>
    partial void OnCategoryFilterChanged(string value) => _ = LoadAsync();

    partial void OnExpensesChanged(ObservableCollection<ExpenseListItem> value)
    {
        // Both computed properties read Expenses, so they are raised every time the collection is
        // replaced.
        Pager.SetSource(value);
        OnPropertyChanged(nameof(HasExpenses));
        OnPropertyChanged(nameof(TotalAmount));
    }
}
