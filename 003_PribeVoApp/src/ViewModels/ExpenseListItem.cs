/*
 * Wraps an Expense for list display, pairing it with already-resolved category and method labels
 * and passing the expense's own fields through as read-only properties.
 */
using PribeVo.Core.Models;
using System;

namespace PribeVo.App.ViewModels;

public sealed class ExpenseListItem
{
    public required Expense Expense { get; init; }
    public required string CategoryLabel { get; init; }
    public required string MethodLabel { get; init; }

    public int Id => Expense.Id;
    public DateTime PaidAt => Expense.PaidAt;
    public string Description => Expense.Description;
    public decimal Amount => Expense.Amount;
    public string Reference => Expense.Reference;
    public string Notes => Expense.Notes;
}
