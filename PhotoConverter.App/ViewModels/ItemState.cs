/*
 * Names the states a view-model item can report.
 */
namespace PhotoConverter.App.ViewModels;

public enum ItemState { Waiting, Working, Done, Failed, Skipped, Limited }
