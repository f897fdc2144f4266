/*
 * An immutable record of four database health figures: size text, core record count, and whether
 * the latest named backup was verified.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services;

namespace PribeVo.App.ViewModels;

internal sealed record DatabaseHealthResult(
    string DatabaseSizeMb,
    long CoreRecordCount,
    bool LatestBackupVerified,
    string LatestBackupName);
