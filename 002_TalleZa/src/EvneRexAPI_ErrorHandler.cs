/*
 * Checks a set of conditions by pairing each false predicate with the error code at the same
 * index. Each resulting error's description is logged, together with the calling file, member and
 * line captured by the caller-info attributes. The out overload reduces the result to a single
 * code: NO_ERROR when valid, otherwise the first entry of Errors. GetDescription supplies the
 * logged text from a DescriptionAttribute on the enum constant, or the constant's name when there
 * is none.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using TalleZa;

namespace TalleZa;

public static class EvneRexAPI_ErrorHandler
{
    /// <summary>
    /// Checks an array of booleans for false, and then maps the falsehoods to their corresponding Error codes.
    /// </summary>
    public static ValidationResult Check(
        bool[] predicates,
        API_Error[] potentialErrors,
        bool consoleOutput = false,
        [CallerFilePath] String filePath = "",
        [CallerMemberName] String memberName = "",
        [CallerLineNumber] int lineNumber = 0
    )
    {
        var result = new ValidationResult();
        // Every predicate is examined, and a false one does not stop the loop, so several errors
        // can be gathered from one call.
        for (int x = 0; x < predicates.Length; x++)
        {
            if (!predicates[x])
            {
                // Predicates beyond the length of the error array fall back to DEFAULT, e.g.
                // three predicates and two errors, a false third gives DEFAULT.
                API_Error error =
                    x < potentialErrors.Length ? potentialErrors[x] : API_Error.DEFAULT;
                result.AddError(error);
            }
        }

        // Because logging happens here, callers get one log line per failure without logging
        // anything themselves.
        foreach (API_Error error in result.Errors)
        {
            LoggerService.LogError(
                EvneRexAPI_ErrorHandler.GetDescription(error),
                System.IO.Path.GetFileNameWithoutExtension(filePath),
                consoleOutput,
                memberName,
                lineNumber
            );
        }
        return result;
    }

    public static ValidationResult Check(
        bool[] predicates,
        API_Error[] potentialErrors,
        out API_Error error,
        bool consoleOutput = false,
        [CallerFilePath] String filePath = "",
        [CallerMemberName] String memberName = "",
        [CallerLineNumber] int lineNumber = 0
    )
    {
        // The caller-info values are passed on explicitly; left out, they would name this overload
        // instead of the original caller.
        ValidationResult vr = Check(
            predicates,
            potentialErrors,
            consoleOutput,
            filePath,
            memberName,
            lineNumber
        );
        error = vr.IsValid ? API_Error.NO_ERROR : vr.Errors.FirstOrDefault();
        return vr;
    }

    /// <summary>
    /// Gets the description attached to <see cref="API_Error"/> constants
    /// </summary>
    public static string GetDescription(Enum value)
    {
        // Enum constants are public static fields, so looking up the value's name finds the field
        // that carries the attribute. A value with no named constant gives a numeric string, which
        // finds no field.
        System.Reflection.FieldInfo memberInfo = value.GetType().GetField(value.ToString());
        System.ComponentModel.DescriptionAttribute descriptionAttribute =
            memberInfo != null
                ? (System.ComponentModel.DescriptionAttribute)
                    System.Attribute.GetCustomAttribute(
                        memberInfo,
                        typeof(System.ComponentModel.DescriptionAttribute)
                    )
                : null;
        if (descriptionAttribute != null)
        {
            return descriptionAttribute.Description;
        }
        return value.ToString();
    }
}
