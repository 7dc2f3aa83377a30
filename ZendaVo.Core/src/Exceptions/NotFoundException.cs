namespace ZendaVo.Core.Exceptions;

/// <summary>Thrown when an entity looked up by key does not exist.</summary>
public class NotFoundException : Exception
{
    public NotFoundException(string name, object key) : base($"{name} ({key}) was not found.") { }
}
