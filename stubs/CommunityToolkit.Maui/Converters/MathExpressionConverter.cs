// Stands in for CommunityToolkit.Maui.Converters.MathExpressionConverter: evaluates the
// ConverterParameter with x = the bound value. It knows what ObnoZa's XAML writes: numbers, x,
// + - * /, parentheses and pow(a,b).
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

/// <summary>
/// The toolkit's converter also evaluates %, ^, functions such as sin and sqrt, and the constants
/// pi and e. Here each of these ends in a FormatException, either from Atom finding no number or
/// from Run finding text left over.
/// </summary>
public class MathExpressionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new Evaluator((string)parameter!, System.Convert.ToDouble(value, CultureInfo.InvariantCulture)).Run();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("MathExpressionConverter is one-way.");

    sealed class Evaluator(string text, double x)
    {
        int pos;

        public double Run()
        {
            var result = Sum();
            Skip();
            if (pos < text.Length)
                throw new FormatException($"Unexpected '{text[pos]}' in '{text}'.");
            return result;
        }

        double Sum()
        {
            var result = Product();
            while (Take('+') || Take('-'))
                result = text[pos - 1] == '+' ? result + Product() : result - Product();
            return result;
        }

        double Product()
        {
            var result = Atom();
            while (Take('*') || Take('/'))
                result = text[pos - 1] == '*' ? result * Atom() : result / Atom();
            return result;
        }

        double Atom()
        {
            Skip();
            if (Take('('))
                return Close(Sum());
            if (Word("pow"))
            {
                Expect('(');
                var b = Sum();
                Expect(',');
                return Close(Math.Pow(b, Sum()));
            }
            if (Word("x"))
                return x;
            var start = pos;
            while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                pos++;
            if (start == pos)
                throw new FormatException($"Number expected at {pos} in '{text}'.");
            return double.Parse(text.AsSpan(start, pos - start), CultureInfo.InvariantCulture);
        }

        double Close(double value)
        {
            Expect(')');
            return value;
        }

        void Expect(char c)
        {
            if (!Take(c))
                throw new FormatException($"'{c}' expected at {pos} in '{text}'.");
        }

        bool Take(char c)
        {
            Skip();
            if (pos >= text.Length || text[pos] != c)
                return false;
            pos++;
            return true;
        }

        bool Word(string word)
        {
            if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0)
                return false;
            pos += word.Length;
            return true;
        }

        void Skip()
        {
            while (pos < text.Length && text[pos] == ' ')
                pos++;
        }
    }
}
