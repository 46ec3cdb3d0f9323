using System.Reflection;

namespace XamlMcp.Avalonia.Compat;

/// <summary>
/// A resolved constructor plus a canonical-argument-to-parameter mapping that tolerates
/// signature drift inside one Avalonia line: parameters are matched by exact type, then
/// assignable type, remaining parameters filled from declared defaults, and an uncovered
/// required parameter fails at resolution time — never as an obscure runtime invocation error.
/// </summary>
internal sealed class ConstructorPlan {
    private readonly ConstructorInfo _constructor;
    private readonly int[] _slotOfArg;
    private readonly object?[] _defaults;

    private ConstructorPlan(ConstructorInfo constructor, int[] slotOfArg, object?[] defaults) {
        _constructor = constructor;
        _slotOfArg = slotOfArg;
        _defaults = defaults;
    }

    /// <summary>Invokes the constructor with canonical arguments placed per the plan.</summary>
    public object Invoke(params object?[] canonicalArgs) {
        // The defaults array is cloned so the shared plan is never changed by a call; parameters
        // not covered by a canonical argument keep their declared defaults.
        object?[] arguments = (object?[])_defaults.Clone();
        // canonicalArgs must match in count and order the types given to Resolve, otherwise the
        // slot lookup is out of range or values land in the wrong parameters.
        for (int i = 0; i < canonicalArgs.Length; i++) {
            arguments[_slotOfArg[i]] = canonicalArgs[i];
        }

        return _constructor.Invoke(arguments);
    }

    /// <summary>
    /// Resolves the first constructor (fewest parameters first) accepting
    /// <paramref name="canonicalArgTypes"/> in order, as exact types then assignable ones.
    /// </summary>
    public static ConstructorPlan Resolve(Type type, params Type[] canonicalArgTypes) {
        List<string> attempts = [];
        foreach (ConstructorInfo constructor in type.GetConstructors()
            .OrderBy(c => c.GetParameters().Length)) {
            if (TryMap(constructor, canonicalArgTypes, out int[]? slotOfArg, out object?[]? defaults)) {
                return new ConstructorPlan(constructor, slotOfArg, defaults);
            }

            // Rejected signatures are gathered so the final error lists every candidate that was
            // tried.
            attempts.Add(constructor.ToString() ?? type.Name);
        }

        throw new MissingMethodException(
            $"No constructor of {type.Name} accepts ({string.Join(", ", canonicalArgTypes.Select(t => t.Name))}). " +
            $"Tried: {string.Join(" | ", attempts)}");
    }

    private static bool TryMap(
        ConstructorInfo constructor,
        Type[] canonicalArgTypes,
        out int[] slotOfArg,
        out object?[] defaults) {
        ParameterInfo[] parameters = constructor.GetParameters();
        slotOfArg = new int[canonicalArgTypes.Length];
        defaults = new object?[parameters.Length];
        Array.Fill(slotOfArg, -1);
        bool[] taken = new bool[parameters.Length];

        // Pass 0: exact type. Pass 1: assignable (e.g. a concrete device where the
        // constructor takes its interface).
        for (int pass = 0; pass < 2; pass++) {
            for (int a = 0; a < canonicalArgTypes.Length; a++) {
                if (slotOfArg[a] >= 0) {
                    continue;
                }

                for (int p = 0; p < parameters.Length; p++) {
                    bool match = pass == 0
                        ? parameters[p].ParameterType == canonicalArgTypes[a]
                        : parameters[p].ParameterType.IsAssignableFrom(canonicalArgTypes[a]);
                    // Each parameter takes at most one argument; two arguments of the same type
                    // fill matching parameters from left to right.
                    if (!taken[p] && match) {
                        slotOfArg[a] = p;
                        taken[p] = true;
                        break;
                    }
                }
            }
        }

        // Every canonical argument needs a slot, so a constructor with too few fitting parameters
        // is rejected.
        if (Array.IndexOf(slotOfArg, -1) >= 0) {
            return false;
        }

        for (int p = 0; p < parameters.Length; p++) {
            if (taken[p]) {
                continue;
            }

            // A parameter left over without a default rules out this constructor, as it cannot be
            // supplied.
            if (!parameters[p].HasDefaultValue) {
                return false;
            }

            defaults[p] = parameters[p].DefaultValue;
        }

        return true;
    }
}
