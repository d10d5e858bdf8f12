// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Klukule.IO;

/// <summary>A command of a program, named by a [Command] attribute and run by CommandDispatcher.</summary>
public abstract class Command
{
    public abstract Task<int> ExecuteAsync(ILogger logger);

    /// <summary>
    /// Binds the public properties carrying [CommandLine]: a prefix ending in '=' takes the value of "prefix&lt;value&gt;",
    /// a prefix without '=' is a bool flag that is true when present.
    /// </summary>
    public virtual void Configure(CommandLineArguments arguments, ILogger logger)
    {
        foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var attribute = property.GetCustomAttribute<CommandLineAttribute>();
            if (attribute == null)
                continue;

            if (attribute.Prefix.EndsWith("=", StringComparison.Ordinal))
            {
                if (arguments.TryGetValue(attribute.Prefix, out string? text))
                    property.SetValue(this, CommandLineArguments.ConvertValue(property.PropertyType, text, attribute.Prefix));
                else if (attribute.Required)
                    throw new CommandLineArgumentException($"Missing required argument {attribute.Prefix}...");
            }
            else
            {
                var present = arguments.Contains(attribute.Prefix);
                if (!present && attribute.Required)
                    throw new CommandLineArgumentException($"Missing required argument {attribute.Prefix}");
                property.SetValue(this, present);
            }
        }
    }
}

/// <summary>Names a command by one word, or by a category and a name ("service run").</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandAttribute : Attribute
{
    public CommandAttribute(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public CommandAttribute(string category, string name, string description) : this(name, description)
    {
        Category = category;
    }

    public string? Category { get; }
    public string Name { get; }
    public string Description { get; }

    /// <summary>Whether the command is listed when no known command is given.</summary>
    public bool Advertise { get; set; } = true;

    internal string[] Words => Category == null ? new[] { Name } : new[] { Category, Name };
}

/// <summary>Binds a command property to the argument starting with <see cref="Prefix"/>.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CommandLineAttribute : Attribute
{
    public CommandLineAttribute(string prefix)
    {
        Prefix = prefix;
    }

    public string Prefix { get; }

    public bool Required { get; set; }
}

public static class CommandDispatcher
{
    /// <summary>
    /// Runs the command whose words equal the leading positional arguments (those not starting with '-'): creates it
    /// from <paramref name="services"/>, configures it from <paramref name="arguments"/> and returns its exit code.
    /// An unknown or missing command, or a bad argument, is logged and gives 1.
    /// </summary>
    public static async Task<int> RunAsync(IServiceProvider services, IEnumerable<Type> commandTypes, CommandLineArguments arguments, ILogger logger)
    {
        var commands = commandTypes
            .Where(x => x.IsClass && !x.IsAbstract && typeof(Command).IsAssignableFrom(x))
            .Select(x => (Type: x, Attribute: x.GetCustomAttribute<CommandAttribute>()))
            .Where(x => x.Attribute != null)
            .ToList();
        var positional = arguments.Where(x => !x.StartsWith("-", StringComparison.Ordinal)).ToList();

        var match = commands
            .Where(x => x.Attribute!.Words.Length <= positional.Count
                        && x.Attribute.Words.Select((word, i) => string.Equals(word, positional[i], StringComparison.OrdinalIgnoreCase)).All(equal => equal))
            .OrderByDescending(x => x.Attribute!.Words.Length)
            .FirstOrDefault();

        if (match.Type == null)
        {
            var listing = string.Join(Environment.NewLine, commands
                .Where(x => x.Attribute!.Advertise)
                .Select(x => $"  {string.Join(" ", x.Attribute!.Words)} - {x.Attribute.Description}")
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            if (positional.Count == 0)
                logger.LogError("No command given. Available commands:{NewLine}{Commands}", Environment.NewLine, listing);
            else
                logger.LogError("Unknown command \"{Command}\". Available commands:{NewLine}{Commands}", string.Join(" ", positional), Environment.NewLine, listing);
            return 1;
        }

        var command = (Command)ActivatorUtilities.CreateInstance(services, match.Type);
        try
        {
            command.Configure(arguments, logger);
        }
        catch (CommandLineArgumentException e)
        {
            logger.LogError("{Message}", e.Message);
            return 1;
        }

        return await command.ExecuteAsync(logger).ConfigureAwait(false);
    }
}
