/*
 * Shapes contact-log rows for the shell's contact history. Each ContactRecordItem wraps one
 * CandidateCallLog with resolved student and display text, forwards the log's fields and derives
 * message or call flags from the stored contact type. ContactCandidateGroup gathers one student's
 * items and computes summary values from them. ChoiceOption pairs a stored value with its label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed record ChoiceOption(string Value, string Label);

public sealed class ContactRecordItem
{
    public required CandidateCallLog Log { get; init; }
    public required string StudentName { get; init; }
    public required string RegistrationNumber { get; init; }
    public required string DisplayResult { get; init; }
    public required string DisplayContactType { get; init; }
    public string SourceLabel { get; init; } = string.Empty;
    public string PortalAccountReference { get; init; } = string.Empty;
    public DateTime? FollowUpOnUtc { get; init; }

    public int Id => Log.Id;
    public DateTime CalledAt => Log.CalledAt;
    public string PhoneNumber => Log.PhoneNumber;
    public string Operator => Log.Operator;
    public string ContactType => Log.ContactType;
    public string Result => Log.Result;
    public string Notes => Log.Notes;
    /// <summary>
    /// A contact counts as a message whenever the route policy maps its stored type to any channel;
    /// the WhatsApp and SMS flags test for that specific channel.
    /// </summary>
    public bool IsMessage => CandidateCommunicationRoutePolicy.StoredMessageChannel(ContactType).HasValue;
    public bool IsWhatsApp => CandidateCommunicationRoutePolicy.StoredMessageChannel(ContactType)
        == CandidateCommunicationChannel.WhatsApp;
    public bool IsSms => CandidateCommunicationRoutePolicy.StoredMessageChannel(ContactType)
        == CandidateCommunicationChannel.Sms;
    public bool IsMobileSource => !string.IsNullOrWhiteSpace(SourceLabel);
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// Takes the uppercased first letter of at most two space-separated words, e.g. "ana maria
    /// lopez" gives "AM"; a blank name gives an empty string.
    /// </summary>
    public string Initials => string.Concat(StudentName
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2)
        .Select(part => char.ToUpperInvariant(part[0])));
}

public sealed class ContactCandidateGroup
{
    public required int StudentId { get; init; }
    public required string StudentName { get; init; }
    public required string RegistrationNumber { get; init; }
    public required IReadOnlyList<ContactRecordItem> Interactions { get; init; }

    /// <summary>
    /// Treats the first interaction as the newest, so Interactions must be non-empty and ordered
    /// newest first.
    /// </summary>
    public ContactRecordItem Latest => Interactions[0];
    public string Initials => Latest.Initials;
    /// <summary>
    /// Uses the first non-blank number in list order, or empty if none.
    /// </summary>
    public string PhoneNumber => Interactions.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.PhoneNumber))?.PhoneNumber ?? string.Empty;
    public DateTime LastContactAt => Latest.CalledAt;
    public int InteractionCount => Interactions.Count;
    public int MessageCount => Interactions.Count(item => item.IsMessage);
    /// <summary>
    /// Anything not classed as a message counts as a call, e.g. 5 interactions with 2 messages give
    /// 3 calls.
    /// </summary>
    public int CallCount => InteractionCount - MessageCount;
    public bool HasMessages => MessageCount > 0;
    public bool HasCalls => CallCount > 0;
}
