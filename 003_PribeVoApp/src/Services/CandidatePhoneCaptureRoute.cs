/*
 * Maps each capture id, compared case-insensitively, to the batch that registered it, so a draft
 * can be found from its exact id set or from any single id. Register rejects a set that overlaps
 * an active route, which keeps every id in at most one batch. All state is read and changed under
 * one lock. Remove drops every batch of a draft, matched by reference.
 */
using System.Collections.Generic;
using System.Linq;

namespace PribeVo.App.Services;

/// <summary>
/// Associates an exact set of capture ids with the draft that registered them.
/// </summary>
internal sealed class CandidatePhoneCaptureRoute<T> where T : class
{
    private sealed class Batch
    {
        public Batch(T draft, HashSet<string> captureIds)
        {
            Draft = draft;
            CaptureIds = captureIds;
        }

        public T Draft { get; }
        public HashSet<string> CaptureIds { get; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Batch> _byCaptureId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Batch has no equality override, so this set holds each registration by reference.
    /// </summary>
    private readonly HashSet<Batch> _batches = [];

    public void Register(T draft, IEnumerable<string> captureIds)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(captureIds);
        // Invalid sets throw here, while Find returns null for the same input.
        var ids = ReadExactIds(captureIds) ?? throw new ArgumentException(
            "A route requires nonempty, unique, nonblank capture ids.", nameof(captureIds));
        lock (_gate)
        {
            // The overlap check runs before any insertion, so a rejected set leaves existing
            // routes untouched.
            if (ids.Any(_byCaptureId.ContainsKey))
                throw new InvalidOperationException(
                    "A capture id already belongs to an active candidate route.");
            var batch = new Batch(draft, ids);
            _batches.Add(batch);
            foreach (var id in ids) _byCaptureId.Add(id, batch);
        }
    }

    public T? Find(IEnumerable<string> captureIds)
    {
        ArgumentNullException.ThrowIfNull(captureIds);
        var ids = ReadExactIds(captureIds);
        if (ids is null) return null;
        lock (_gate)
        {
            // A capture id belongs to at most one route, so the first id
            // locates the only route that can match the exact set.
            return _byCaptureId.TryGetValue(ids.First(), out var batch)
                && batch.CaptureIds.SetEquals(ids)
                    ? batch.Draft
                    : null;
        }
    }

    public T? FindByCaptureId(string? id)
    {
        // Blank ids return null without taking the lock.
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (_gate)
            return _byCaptureId.TryGetValue(id, out var batch)
                ? batch.Draft
                : null;
    }

    public void Remove(T draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        lock (_gate)
        {
            // ToArray takes a snapshot of the matches before the loop removes them from _batches.
            foreach (var batch in _batches.Where(batch => ReferenceEquals(batch.Draft, draft)).ToArray())
            {
                foreach (var id in batch.CaptureIds) _byCaptureId.Remove(id);
                _batches.Remove(batch);
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _byCaptureId.Clear();
            _batches.Clear();
        }
    }

    private static HashSet<string>? ReadExactIds(IEnumerable<string> captureIds)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in captureIds)
        {
            // Duplicates are judged case-insensitively, so ["A1", "a1"] is rejected as a whole
            // rather than collapsed to one id.
            if (string.IsNullOrWhiteSpace(id) || !ids.Add(id)) return null;
        }
        return ids.Count == 0 ? null : ids;
    }
}
