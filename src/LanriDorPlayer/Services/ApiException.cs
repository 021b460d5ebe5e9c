/*
 * Exception type that carries only a message, passed unchanged to the base Exception.
 */
using System;

namespace LanriDor.Player.Services;

public class ApiException : Exception
{
    public ApiException(string message) : base(message)
    {
    }
}
