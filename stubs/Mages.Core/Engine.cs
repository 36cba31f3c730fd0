// Stand-in for Mages.Core (not served): only the members the code calls. It evaluates the complex
// formulas of the demo devices under test: numbers, + - * / ^, parentheses, the constants pi, e and
// i (j), the variables of Scope and the functions sqrt, exp, log, sin, cos, tan and abs. A real
// result is a double, a complex one a System.Numerics.Complex; an unknown name is NaN.
using System.Globalization;
using System.Numerics;

namespace Mages.Core
{
    public class Engine
    {
        private static readonly Dictionary<string, Func<Complex, Complex>> Functions = new()
        {
            ["sqrt"] = Complex.Sqrt,
            ["exp"] = Complex.Exp,
            ["log"] = Complex.Log,
            ["sin"] = Complex.Sin,
            ["cos"] = Complex.Cos,
            ["tan"] = Complex.Tan,
            ["abs"] = c => Complex.Abs(c),
        };

        /// <summary>Variables the formulas read, by name (double or Complex values).</summary>
        public IDictionary<string, object> Scope { get; } = new Dictionary<string, object>();

        /// <exception cref="ParseException">The source is no valid formula.</exception>
        public object Interpret(string source)
        {
            var parser = new Parser(source, this);
            var value = parser.Expression();
            parser.ExpectEnd();
            return value.Imaginary == 0 ? (object)value.Real : value;
        }

        private Complex Variable(string name) => name switch
        {
            _ when Scope.TryGetValue(name, out var value) => value switch
            {
                Complex complex => complex,
                IConvertible convertible => convertible.ToDouble(CultureInfo.InvariantCulture),
                _ => double.NaN,
            },
            "pi" => Math.PI,
            "e" => Math.E,
            "i" or "j" => Complex.ImaginaryOne,
            _ => double.NaN,
        };

        private sealed class Parser(string source, Engine engine)
        {
            private int position;

            public Complex Expression()
            {
                var value = Term();
                while (Accept('+') || Accept('-'))
                {
                    var plus = source[position - 1] == '+';
                    var right = Term();
                    value = plus ? Add(value, right) : Add(value, -right);
                }

                return value;
            }

            public void ExpectEnd()
            {
                SkipSpaces();
                if (position < source.Length)
                {
                    throw new ParseException($"Unexpected '{source[position]}' at {position}.");
                }
            }

            private Complex Term()
            {
                var value = Unary();
                while (Accept('*') || Accept('/'))
                {
                    var times = source[position - 1] == '*';
                    var right = Unary();
                    value = times ? Multiply(value, right) : Divide(value, right);
                }

                return value;
            }

            private Complex Unary()
            {
                if (Accept('-'))
                {
                    return -Unary();
                }

                return Accept('+') ? Unary() : Power();
            }

            private Complex Power()
            {
                var value = Primary();
                if (!Accept('^'))
                {
                    return value;
                }

                var exponent = Unary();
                return value.Imaginary == 0 && exponent.Imaginary == 0 ? Math.Pow(value.Real, exponent.Real) : Complex.Pow(value, exponent);
            }

            private Complex Primary()
            {
                SkipSpaces();
                if (Accept('('))
                {
                    var value = Expression();
                    Expect(')');
                    return value;
                }

                var start = position;
                if (position < source.Length && (char.IsDigit(source[position]) || source[position] == '.'))
                {
                    while (position < source.Length && (char.IsDigit(source[position]) || source[position] == '.'))
                    {
                        position++;
                    }

                    if (position < source.Length && source[position] is 'e' or 'E' && position + 1 < source.Length &&
                        (char.IsDigit(source[position + 1]) || (source[position + 1] is '+' or '-' && position + 2 < source.Length && char.IsDigit(source[position + 2]))))
                    {
                        position += 2;
                        while (position < source.Length && char.IsDigit(source[position]))
                        {
                            position++;
                        }
                    }

                    if (!double.TryParse(source.AsSpan(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    {
                        throw new ParseException($"Invalid number at {start}.");
                    }

                    return number;
                }

                while (position < source.Length && (char.IsLetterOrDigit(source[position]) || source[position] == '_'))
                {
                    position++;
                }

                if (position == start)
                {
                    throw new ParseException(position < source.Length ? $"Unexpected '{source[position]}' at {position}." : "Unexpected end of the formula.");
                }

                var name = source[start..position];
                if (!Accept('('))
                {
                    return engine.Variable(name);
                }

                if (!Functions.TryGetValue(name, out var function))
                {
                    throw new ParseException($"Unknown function '{name}'.");
                }

                var argument = Expression();
                Expect(')');
                return function(argument);
            }

            private bool Accept(char token)
            {
                SkipSpaces();
                if (position >= source.Length || source[position] != token)
                {
                    return false;
                }

                position++;
                return true;
            }

            private void Expect(char token)
            {
                if (!Accept(token))
                {
                    throw new ParseException($"'{token}' expected at {position}.");
                }
            }

            private void SkipSpaces()
            {
                while (position < source.Length && char.IsWhiteSpace(source[position]))
                {
                    position++;
                }
            }

            // Real operands are computed as doubles, so that 1/0 is infinity and not NaN.
            private static Complex Add(Complex left, Complex right) => left + right;

            private static Complex Multiply(Complex left, Complex right) =>
                left.Imaginary == 0 && right.Imaginary == 0 ? left.Real * right.Real : left * right;

            private static Complex Divide(Complex left, Complex right) =>
                left.Imaginary == 0 && right.Imaginary == 0 ? left.Real / right.Real : left / right;
        }
    }

    /// <summary>The source handed to <see cref="Engine.Interpret"/> is no valid formula.</summary>
    public class ParseException(string message) : Exception(message);
}

namespace Mages.Core.Runtime.Converters
{
    public static class ObjectConverterExtensions
    {
        /// <summary>
        /// The number a value stands for: a double as it is, a complex number without imaginary
        /// part as its real part, anything else NaN.
        /// </summary>
        public static double ToNumber(this object? value) => value switch
        {
            double number => number,
            Complex complex when complex.Imaginary == 0 => complex.Real,
            bool flag => flag ? 1 : 0,
            string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
            IConvertible convertible and not string => convertible.ToDouble(CultureInfo.InvariantCulture),
            _ => double.NaN,
        };
    }
}
