using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RenveTec.Manager.Services;
using RenveTec.Manager.ViewModels;

namespace RenveTec.Manager.Views;

public partial class ManagerWindow : Window
{
}
