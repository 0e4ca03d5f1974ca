/*
 * Binds System.CommandLine options and arguments that are exposed as public properties of a single
 * object. AddOptions registers each property whose type implements IValueDescriptor<> on a
 * command. SetHandlerDict installs a handler that, on every invocation, reads each such
 * descriptor's parsed value and converts it to the property's generic type argument. It passes the
 * results to the caller's delegate through GetArg, keyed by descriptor instance, and Get looks
 * them up with that same instance. AnonymousCommandHandlerExt adapts the delegate to both the
 * synchronous and asynchronous ICommandHandler calls.
 */
namespace System.CommandLine.NamingConventionBinder
{
    using System.CommandLine.Parsing;
    using System.CommandLine.Binding;
    using System.CommandLine.Invocation;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Linq;
    using System.Threading.Tasks;

    public static class HandlerExt
    {
        /// <summary>
        /// ParseResult has separate lookups for arguments and options, so this dispatches on the
        /// concrete kind; any other descriptor throws.
        /// </summary>
        private static object GetValueFor(ParseResult r, IValueDescriptor symbol)
        {
            switch (symbol)
            {
                case Argument argument:
                    return r.GetValueForArgument(argument);
                case Option option:
                    return r.GetValueForOption(option);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static object GetValueForHandlerParameter(IValueDescriptor symbol, Type t, InvocationContext context)
        {
            // A descriptor that supplies its own value wins only when that value is non-null and
            // assignable to t; otherwise the parsed command-line value is used.
            if (symbol is IValueSource source && source.TryGetValue(symbol, context.BindingContext, out var value) && value?.GetType().IsAssignableTo(t) == true)
            {
                return Convert.ChangeType(value, Nullable.GetUnderlyingType(t) ?? t);
            }

            // Convert.ChangeType throws when the value is not IConvertible and not already of type
            // t, so every descriptor type must satisfy that; a nullable type converts to its
            // underlying type, which boxes the same.
            return Convert.ChangeType(GetValueFor(context.ParseResult, symbol), Nullable.GetUnderlyingType(t) ?? t);
        }

        public static Command SetHandlerDict<T>(this Command command, Func<GetArg<T>, int> handle, T symbol)
        {
            if (symbol == null)
                throw new ArgumentNullException(nameof(symbol));

            // The dictionary is built inside the handler so each invocation reads its own parse
            // result.
            command.Handler = new AnonymousCommandHandlerExt(context =>
            {
                // Pairs each descriptor with its generic argument, for example int for
                // Option<int>; ToDictionary throws if two properties return the same descriptor
                // instance.
                var values = symbol.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.PropertyType.GetInterfaces().Any(
                  y => y.IsGenericType && y.GetGenericTypeDefinition() == typeof(IValueDescriptor<>)
                ))
                .Select(x => (x.PropertyType.GenericTypeArguments[0], (object)x.GetValue(symbol)))
                .ToDictionary(x => (IValueDescriptor)x.Item2, x => GetValueForHandlerParameter((IValueDescriptor)x.Item2, x.Item1, context));

                try
                {
                    context.ExitCode = handle(new GetArg<T>(values, symbol));
                }
                catch
                {
                    // A throwing delegate leaves int.MaxValue as the exit code before the
                    // exception propagates.
                    context.ExitCode = int.MaxValue;
                    throw;
                }
            });
            return command;
        }
        public static Command AddOptions<T>(this Command command, T symbol)
        {
            if (symbol == null)
                throw new ArgumentNullException(nameof(symbol));

            // Uses the same property filter as SetHandlerDict, so the descriptors registered here
            // are the keys that handler later fills.
            var descriptors = symbol.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.PropertyType.GetInterfaces().Any(
                    y => y.IsGenericType && y.GetGenericTypeDefinition() == typeof(IValueDescriptor<>)
                ))
                .Select(x => (IValueDescriptor)x.GetValue(symbol));

            foreach (var descriptor in descriptors)
            {
                if (descriptor is Option option)
                {
                    command.AddOption(option);
                }
                else if (descriptor is Argument argument)
                {
                    command.AddArgument(argument);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

            return command;
        }

        /// <summary>
        /// Only one of the two delegates is set, depending on which constructor ran.
        /// </summary>
        internal class AnonymousCommandHandlerExt : ICommandHandler
        {
            private readonly Func<InvocationContext, Task> _asyncHandle;
            private readonly Action<InvocationContext> _syncHandle;

            public AnonymousCommandHandlerExt(
                Func<InvocationContext, Task> handle)
            {
                _asyncHandle = handle ?? throw new ArgumentNullException(nameof(handle));
            }

            public AnonymousCommandHandlerExt(
                Action<InvocationContext> handle)
            {
                _syncHandle = handle ?? throw new ArgumentNullException(nameof(handle));
            }

            public int Invoke(InvocationContext context)
            {
                // The exit code is whatever the delegate stored on the context, which
                // SetHandlerDict's lambda assigns.
                if (_syncHandle is { } syncHandler)
                {
                    syncHandler(context);
                    return context.ExitCode;
                }

                return SyncUsingAsync(context);
            }

            private int SyncUsingAsync(InvocationContext context)
            {
                var task = InvokeAsync(context);

                return task.GetAwaiter().GetResult();
            }

            public async Task<int> InvokeAsync(InvocationContext context)
            {
                // Invoke and InvokeAsync each defer to the other only for the delegate kind they
                // lack, so they never recurse endlessly.
                if (_syncHandle is { })
                {
                    return Invoke(context);
                }

                // A Task<int> supplies the exit code. A plain Task, or a null result that only the
                // default case matches, falls back to context.ExitCode.
                switch (_asyncHandle(context))
                {
                    case Task<int> task:
                        return await task;
                    case Task task2:
                        await task2;
                        return context.ExitCode;
                    default:
                        return context.ExitCode;
                }
            }
        }

        public class GetArg<L>
        {
            private Dictionary<IValueDescriptor, object> Args;
            public readonly L Opts;

            public GetArg(Dictionary<IValueDescriptor, object> dic, L argref)
            {
                Opts = argref;
                Args = dic;
            }

            /// <summary>
            /// A descriptor that is not a key returns default(T), so an unbound Option&lt;int&gt;
            /// yields 0. Nullable targets still cast correctly because the boxed underlying value
            /// unboxes as the nullable.
            /// </summary>
            public T Get<T>(IValueDescriptor<T> arg)
            {
                if (!Args.ContainsKey(arg))
                {
                    return default(T);
                }

                return (T)Args[arg];
            }
        }
    }
}
