// Stand-in for the NuGet package Blazor.Bootstrap, written from the callers in this project (only the members they use).
namespace BlazorBootstrap;

public enum SpinnerType { Dots }

public enum SpinnerColor { Primary, Dark }

public enum SpinnerSize { Small }

public enum ModalSize { ExtraLarge }

public enum DropdownItemType { Link, Button }
