/*
 * Helpers for command text: trimming and testing quote marks, applying a conversion only to text
 * outside quoted strings, turning the limit and default keywords held in Parameter into
 * invariant-culture numbers, and matching an Attenuator value by its name against a source type,
 * channel and attenuator number.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
   // ReSharper disable StringLiteralTypo
   public static class Extensions
   {
      /// <summary>
      /// Unlike System.Func, these return success as a bool and pass the result out,
      /// TryParse-style; the second puts the out parameter between its first two inputs and its
      /// last two.
      /// </summary>
      public delegate bool Func<in T1, in T2, TOut>(T1 input1, T2 input2, out TOut output);

      public delegate bool Func<in T1, in T2, in T3, in T4, TOut>(T1 input1, T2 input2, out TOut output, T3 input3, T4 input4);

      public static string TrimSingleQuotes(this string text)
      {
         return text.Trim('\'');
      }

      public static string TrimDoubleQuotes(this string text)
      {
         return text.Trim('"');
      }

      public static string TrimQuotes(this string text)
      {
         // Single quotes are trimmed before double quotes, so '"x"' becomes x, but "'x'" keeps its
         // inner single quotes.
         return text.TrimSingleQuotes().TrimDoubleQuotes();
      }

      public static string ConvertUnquotedString(this string input, System.Func<string, string> conversion)
      {
         var endIndex = 0;

         // The lazy pattern takes the shortest quoted run, and its opening and closing marks need
         // not match, so 'a" counts as quoted.
         var matches = Regex.Matches(input, @"(""|').*?(""|')");
         var builder = new StringBuilder(input.Length);

         foreach (Match match in matches)
         {
            var startIndex = match.Index;
            // This is the gap since the previous match, and it is empty when two quoted runs
            // touch; conversion still gets called with it.
            var beforeQuotedString = input.Substring(endIndex, startIndex - endIndex);
            var converted = conversion(beforeQuotedString);
            builder.Append(converted);
            builder.Append(match.Value);
            endIndex = startIndex + match.Length;
         }

         // The tail after the last match is converted only if it is not empty; with ToUpper, a 'b'
         // c gives A 'b' C.
         if (endIndex < input.Length)
         {
            builder.Append(conversion(input.Substring(endIndex)));
         }

         return builder.ToString();
      }

      public static string ConvertConstants(this string argument, double upperLimit, double lowerLimit, double? defaultValue = null)
      {
         // Max is tested before min and min before default; each test is exact and case-sensitive,
         // and any other text is returned unchanged.
         if (argument.IsMax())
         {
            return upperLimit.ToString(CultureInfo.InvariantCulture);
         }

         if (argument.IsMin())
         {
            return lowerLimit.ToString(CultureInfo.InvariantCulture);
         }

         if (defaultValue != null && argument.IsDefault())
         {
            return defaultValue.Value.ToString(CultureInfo.InvariantCulture);
         }

         return argument;
      }

      public static bool IsMin(this string input)
      {
         return (input == Parameter.MinShort) || (input == Parameter.MinLong);
      }

      public static bool IsMax(this string input)
      {
         return (input == Parameter.MaxShort) || (input == Parameter.MaxLong);
      }

      public static bool IsDefault(this string input)
      {
         return (input == Parameter.DefaultShort) || (input == Parameter.DefaultLong);
      }

      public static bool IsQuoted(this string input)
      {
         return input.IsSingleQuoted() || input.IsDoubleQuoted();
      }

      public static bool IsSingleQuoted(this string input)
      {
         // A lone ' both starts and ends with a quote, so it counts as quoted.
         return input.StartsWith('\'') && input.EndsWith('\'');
      }

      public static bool IsDoubleQuoted(this string input)
      {
         return input.StartsWith('\"') && input.EndsWith('\"');
      }

      public static string ToQuery(this string command)
      {
         return command + "?";
      }

      public static int ToInteger(this bool value)
      {
         return value ? 1 : 0;
      }

      internal static bool IsMatch(this Attenuator attenuator, bool isRf, ushort channelNumber, ushort attenuatorNumber)
      {
         var sourceType = isRf ? Commands.RF : Commands.AF;

         var attenuatorName = attenuator.ToString();

         if (!attenuatorName.Contains(sourceType))
         {
            return false;
         }

         // The first place the channel digits occur must come before the last place the attenuator
         // digits occur; in a name like RF1ATT2 the positions are 2 and 6, so it matches.
         var channelNumberIndex = attenuatorName.IndexOf(channelNumber.ToString(), StringComparison.InvariantCulture);
         var attenuatorNumberIndex = attenuatorName.LastIndexOf(attenuatorNumber.ToString(), StringComparison.InvariantCulture);

         if (channelNumberIndex < 0)
         {
            return false;
         }

         if (attenuatorNumberIndex < 0)
         {
            return false;
         }

         return channelNumberIndex < attenuatorNumberIndex;
      }
   }
}
