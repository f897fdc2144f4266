/*
 * Immutable record holding one local backup's path, creation time, preformatted texts and
 * settings-package flag.
 */
using System;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Record equality compares all seven values, not object references.
/// </summary>
public sealed record LocalBackupItemViewModel(
    string FullPath,
    string FileName,
    DateTime CreatedOn,
    string SizeText,
    string SourceText,
    string IntegrityText,
    bool HasSettingsPackage);
