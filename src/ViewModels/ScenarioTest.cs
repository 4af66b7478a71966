/*
 * Holds a named test scenario together with an action that prepares a manager test controller.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using RenveTec.Manager.Services;
using RenveTec.Manager.ViewModels;
using System.Text.Json;
using Avalonia.Threading;

namespace RenveTec.Manager.ViewModels;

/// <summary>
/// Record equality compares Nome and Prepara, using delegate equality, which matches target and
/// method.
/// </summary>
public sealed record ScenarioTest(
    string Nome,
    Action<IManagerTestController> Prepara);
