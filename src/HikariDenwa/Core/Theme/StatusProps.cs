/*
 * Registers State as a WPF attached property of type StatusState, with the Get/Set pair that XAML
 * needs to read and assign it on any DependencyObject.
 */
using System.Windows;

namespace HikariDenwa.Core.Theme;

/// <summary>
/// 表示要素に状態区分(StatusState)を持たせる添付プロパティ。スタイルのトリガーがこの値で見た目を変える。
/// </summary>
public static class StatusProps
{
    /// <summary>
    /// Elements never assigned a state report Idle.
    /// </summary>
    public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(StatusState), typeof(StatusProps), new FrameworkPropertyMetadata(StatusState.Idle));

    public static StatusState GetState(DependencyObject element) => (StatusState)element.GetValue(StateProperty);

    public static void SetState(DependencyObject element, StatusState value) => element.SetValue(StateProperty, value);
}
