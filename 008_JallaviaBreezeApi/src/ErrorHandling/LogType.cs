/*
 * Sets the severity of a logged message as either an error or a warning.
 */
namespace Jallavia.Breeze.Api.ErrorHandling;

public enum LogType
{
    Error,
    Warning
}
