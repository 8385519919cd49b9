using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoConverter.App.Services;
using PhotoConverter.App.Theming;
using PhotoConverter.Core.Diagnostics;
using PhotoConverter.Core.History;
using PhotoConverter.Core.Metadata;
using PhotoConverter.Core.Natural;
using Avalonia.Threading;
using PhotoConverter.Core.Pipeline;

namespace PhotoConverter.App.ViewModels;

/// <summary>
/// Waiting is listed first, so it is the zero default; reordering members changes that default.
/// </summary>
public enum ItemState { Waiting, Working, Done, Failed, Skipped, Limited }
