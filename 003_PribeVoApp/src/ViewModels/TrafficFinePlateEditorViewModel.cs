/*
 * Two immutable positional records carry vehicle schedule rows and timeline entries, holding data
 * only.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Records compare by value, so separately built items with equal fields count as equal.
/// </summary>
public sealed record VehicleScheduleItem(
    int     Id,
    DateTime StartsAt,
    int     DurationMinutes,
    string  Status,
    string  LessonType,
    string  StudentName,
    string  InstructorName);

/// <summary>
/// Background and Foreground are plain strings, and nothing here checks that they hold valid
/// colors.
/// </summary>
public sealed record VehicleTimelineItem(
    MaterialDesignThemes.Wpf.PackIconKind Icon,
    string   Title,
    string   Detail,
    DateTime When,
    string   Background,
    string   Foreground);
