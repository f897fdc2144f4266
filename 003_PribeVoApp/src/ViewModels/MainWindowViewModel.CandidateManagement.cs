/*
 * Event data that carries a display name, user name and password as read-only properties set once
 * by the constructor.
 */
using System;
using System.Windows;
using QRCoder;
using PribeVo.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace PribeVo.App.ViewModels;

public sealed class TemporaryCredentialIssuedEventArgs : EventArgs
{
    /// <summary>
    /// Arguments are stored as given with no checks, so null or empty values pass straight through.
    /// </summary>
    public TemporaryCredentialIssuedEventArgs(string displayName, string userName, string password)
    {
        DisplayName = displayName;
        UserName = userName;
        Password = password;
    }

    public string DisplayName { get; }

    public string UserName { get; }

    public string Password { get; }
}
