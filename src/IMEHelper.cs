using System;
using System.Runtime.InteropServices;
using System.Text;
using static Serilog.Log;

/// <summary>
/// Reads and switches the input method state of whichever window is in the foreground. Each method
/// gets that window's input context, works on it, and then releases it.
/// </summary>
public static class IMEHelper
{
    const int IME_CMODE_ALPHANUMERIC = 0x0000;  // 영문/숫자 모드
    const int IME_CMODE_NATIVE = 0x0001;       // 한글 모드

    // Win32 API import — Windows 전용이므로 Linux/macOS에서는 사용하지 않음
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// With a null buffer and zero length this returns the size of the requested string in bytes,
    /// which is how the caller learns how large a buffer to allocate.
    /// </summary>
    [DllImport("imm32.dll", CharSet = CharSet.Unicode)]
    public static extern uint ImmGetCompositionString(IntPtr hIMC, uint dwIndex, byte[]? lpBuf, uint dwBufLen);

    [DllImport("imm32.dll")]
    private static extern IntPtr ImmGetContext(IntPtr hWnd);

    [DllImport("imm32.dll")]
    public static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

    [DllImport("imm32.dll")]
    private static extern bool ImmGetConversionStatus(IntPtr hIMC, out int lpfdwConversion, out int lpfdwSentence);

    [DllImport("imm32.dll")]
    private static extern bool ImmSetConversionStatus(IntPtr hIMC, int fdwConversion, int fdwSentence);

    public const uint GCS_COMPSTR = 0x0008;  // 조합 중인 문자열
    public const uint GCS_COMPATTR = 0x0010;

    private const int IMC_GETCONVERSIONMODE = 1;
    private const int IMC_SETCONVERSIONMODE = 2;

    /// <summary>
    /// Calls the API twice. The first call sizes the buffer and the second fills it. Returns an
    /// empty string when there is no input context or nothing is being composed.
    /// </summary>
    public static string GetCompositionString()
    {
        // Windows가 아닌 환경에서는 빈 문자열 반환 (Linux/macOS에서는 IME API 미사용)
        if (!OperatingSystem.IsWindows())
            return string.Empty;

        IntPtr hWnd = GetForegroundWindow();
        IntPtr hIMC = ImmGetContext(hWnd);

        if (hIMC != IntPtr.Zero)
        {
            string compStr = string.Empty;

            // 조합 중인 문자열 버퍼 크기 가져오기
            uint len = ImmGetCompositionString(hIMC, GCS_COMPSTR, null, 0);
            // The length is in bytes of UTF-16 text, so a value of 4 means two characters.
            if (len > 0)
            {
                byte[] buffer = new byte[len];
                ImmGetCompositionString(hIMC, GCS_COMPSTR, buffer, len);
                // Decodes as UTF-16 to match the Unicode API declaration.
                compStr = Encoding.Unicode.GetString(buffer);
                Debug("GetCompositionString: " + compStr);
            }

            // Every context taken with ImmGetContext is returned here before leaving.
            ImmReleaseContext(hWnd, hIMC);
            return compStr;
        }

        return string.Empty;
    }

    public static void ToggleIME()
    {
        // Windows가 아닌 환경에서는 IME 제어 미지원 (Linux/macOS)
        if (!OperatingSystem.IsWindows())
            return;

        IntPtr hWnd = GetForegroundWindow();
        IntPtr hIMC = ImmGetContext(hWnd);
        if (hIMC != IntPtr.Zero)
        {
            // Only the native bit decides the new mode. The whole conversion word is replaced, so
            // a value of 0x0009 has bit 0 set and becomes 0x0000.
            if (ImmGetConversionStatus(hIMC, out int conversion, out int sentence))
            {
                // 현재가 영문/숫자면 한글(NATIVE)로, 한글이면 영문으로 토글
                int newConversion = (conversion & IME_CMODE_NATIVE) == 0 ? IME_CMODE_NATIVE : IME_CMODE_ALPHANUMERIC;
                ImmSetConversionStatus(hIMC, newConversion, sentence);
            }
            ImmReleaseContext(hWnd, hIMC);
        }
    }

    public static void SetNativeIME()
    {
        // Windows가 아닌 환경에서는 IME 제어 미지원 (Linux/macOS)
        if (!OperatingSystem.IsWindows())
            return;

        IntPtr hWnd = GetForegroundWindow();
        IntPtr hIMC = ImmGetContext(hWnd);
        if (hIMC != IntPtr.Zero)
        {
            // The status is read only to carry the current sentence mode over unchanged.
            if (ImmGetConversionStatus(hIMC, out int conversion, out int sentence))
            {
                // 무조건 NATIVE(한글)로 강제 설정
                ImmSetConversionStatus(hIMC, IME_CMODE_NATIVE, sentence);
            }
        }
        ImmReleaseContext(hWnd, hIMC);
    }

}
