using System;

namespace EasySetup.Exceptions;

/// <summary>
/// Thrown when a model is not in the data service's model list.
/// </summary>
public class ModelNotFoundException : Exception
{
    public ModelNotFoundException(string message) : base(message)
    {
    }
}
