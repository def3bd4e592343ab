/*
 * Named constants for common COM HRESULTs and Win32 error codes, plus a test for cancelled RPC
 * calls.
 */
namespace Common.Utils
{
  /// <summary>
  /// Holds some common return values used by COM APIs.
  /// </summary>
  public static class HRESULT
  {
    public const int S_OK = 0;
  public const int S_FALSE = 1;
  public const int E_NOTIMPL = unchecked((int)0x80004001);
  public const int E_FAIL = unchecked((int)0x80004005);
  public const int E_ACCESSDENIED = unchecked((int)0x80070005);
  public const int DISP_E_TYPEMISMATCH = unchecked((int)0x80020005);

  //derived from winerror.h
  public const int ERROR_NOT_SUPPORTED = 0x32;
  public const int ERROR_CRC = 0x17;
  public const int ERROR_TOO_MANY_OPEN_FILES = 0x4;
  public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
  public const int RPC_S_CALL_CANCELLED = 0x71A;

  public const int E_HANDLE = unchecked((int)0x80070006);
  public const int E_POINTER = unchecked((int)0x80004003);
  public const int E_INVALIDARG = unchecked((int)0x80070057);

  public const int E_NOACTIVESERVERINPOOL = unchecked((int)0x802A0202);

    public static bool IsTimeoutError(int errorCode)
    {
      // Only the low 16 bits are compared, so the plain Win32 code 0x71A and an HRESULT wrapping
      // it, such as 0x8007071A, both match. Severity and facility bits are ignored.
      return ((errorCode & 0x0000FFFF  /* 16 bit error code */  ) ==  RPC_S_CALL_CANCELLED);
    }
  }


}
