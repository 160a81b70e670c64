/*
 * An internal exception that carries no message, code or inner exception.
 */
using System;

namespace GalsaTra.App.Services.Harvest;

internal sealed class HarvestTimeoutException : Exception
{
    public HarvestTimeoutException() { }
}
