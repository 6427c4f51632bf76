/*
 * Pairs a SafetyBackup with two display strings, When and Detail, as an immutable record.
 */
using System.Windows;
using DordaTo.Core;

namespace DordaTo.App.Views;

public sealed record SafetyRow(SafetyBackup Backup, string When, string Detail);
