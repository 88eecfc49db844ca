/*
 * The error a document or a job fails with; its message is shown to the user as it is.
 */
namespace BatchPrint.Core;

/// <summary>打印失败，消息可直接显示给用户。</summary>
public sealed class PrintException : Exception
{
    public PrintException(string message, Exception? inner = null) : base(message, inner) { }
}
