using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoConverter.App.Services;
using Avalonia.Threading;

namespace PhotoConverter.App.ViewModels;

/// <summary>
/// Waiting is listed first, so it is the zero default; reordering members changes that default.
/// </summary>
public enum ItemState { Waiting, Working, Done, Failed, Skipped, Limited }
