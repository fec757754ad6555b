using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;

namespace EvriTro.Views;

/// <summary>
/// 윈도우 한자키(VK_HANJA=0x19) 단축키는 Win32 undocumented 기능으로 Avalonia TextBox의
/// KeyDown 까지 도달하지 않아 특수기호 테이블이 열리지 않는다. 사용자에게 대체 입력
/// 경로(Win+. / 다른 앱 복사)를 알리는 툴팁을 KeyDown에서 직접 띄워 발견성을 보강한다.
/// </summary>
public static class HanjaKeyHintBehavior
{
    private static readonly TimeSpan AutoCloseDelay = TimeSpan.FromSeconds(4);

    public static void Wire(TextBox textBox)
    {
        var timer = new DispatcherTimer { Interval = AutoCloseDelay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ToolTip.SetIsOpen(textBox, false);
        };

        textBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.HanjaMode) return;
            ToolTip.SetTip(textBox, HintMessage);
            ToolTip.SetIsOpen(textBox, true);
            timer.Stop();
            timer.Start();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private const string HintMessage =
        "한자키 특수기호 입력은 지원되지 않습니다.\nWin + . (마침표) 또는 다른 앱에서 복사해 붙여넣어 주세요.";
}
