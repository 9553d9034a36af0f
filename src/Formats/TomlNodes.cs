/*
 * Converts TOML text into a tree of Tomlyn tables and writes such a tree back out as TOML text.
 * Parse takes the syntax tree from Toml.Parse and fills the root from the top-level key/values. It
 * then walks each [table] or [[array]] header, building the dotted path through Table and filling
 * the target with Fill, which converts each value through Value. Encode walks the tree recursively
 * and writes sub-tables under [a.b] headers. Scalar renders every other value inline, table arrays
 * included.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Tomlyn;
using Tomlyn.Helpers;
using Tomlyn.Model;
using Tomlyn.Syntax;

namespace Confio.Formats;

internal static class TomlNodes
{
    internal static TomlTable Parse(string text)
    {
        var document = Toml.Parse(text);
        if (document.HasErrors)
        {
            // Only the first error's start is reported; its line and column are shifted by one for
            // the message.
            var position = document.Diagnostics
                .First(diagnostic => diagnostic.Kind == DiagnosticMessageKind.Error)
                .Span.Start;
            throw new InvalidDataException($"Invalid TOML 1.0 at line {position.Line + 1}, column {position.Column + 1}.");
        }

        var root = new TomlTable();
        Fill(root, document.KeyValues);
        foreach (var section in document.Tables)
        {
            var keys = Keys(section.Name!);
            // Table steps into the last element of any table array on the way, so after [[fruit]]
            // twice, a [fruit.color] header lands in the second fruit.
            var parent = Table(root, keys.Take(keys.Length - 1));
            TomlTable target;
            if (section is TableArraySyntax)
            {
                // The first [[x]] header creates the array and each later one appends a fresh
                // table; a key that already holds a plain table makes the cast below throw.
                if (!parent.TryGetValue(keys[keys.Length - 1], out var existing))
                {
                    existing = new TomlTableArray();
                    parent.Add(keys[keys.Length - 1], existing);
                }

                target = new TomlTable();
                ((TomlTableArray)existing).Add(target);
            }
            else
            {
                // A [x] header reuses an existing table of that name instead of creating a new
                // one.
                target = Table(parent, new[] { keys[keys.Length - 1] });
            }

            Fill(target, section.Items);
        }

        return root;
    }

    private static TomlTable Table(TomlTable parent, IEnumerable<string> path)
    {
        foreach (var key in path)
        {
            if (!parent.TryGetValue(key, out var node))
            {
                node = new TomlTable();
                parent.Add(key, node);
            }

            // Descending into a table array means its most recent element, which matches TOML's
            // rule for headers following [[...]]; a non-table value here throws
            // InvalidCastException.
            parent = node is TomlTableArray array ? array[array.Count - 1] : (TomlTable)node;
        }

        return parent;
    }

    private static void Fill(TomlTable table, IEnumerable<KeyValueSyntax> items)
    {
        foreach (var item in items)
        {
            var keys = Keys(item.Key!);
            // For a = { } style dotted keys such as b.c.d = 1, tables b and c are created or
            // reused and d is added to c.
            Table(table, keys.Take(keys.Length - 1)).Add(keys[keys.Length - 1], Value(item.Value!));
        }
    }

    private static string[] Keys(KeySyntax syntax)
    {
        // Quoted segments keep their dots, so a."b.c" yields the two keys a and b.c.
        return new[] { Name(syntax.Key!) }
            .Concat(syntax.DotKeys.Select(item => Name(item.Key!)))
            .ToArray();
    }

    private static string Name(BareKeyOrStringValueSyntax syntax)
    {
        return syntax switch
        {
            BareKeySyntax bare => bare.Key!.Text!,
            StringValueSyntax quoted => quoted.Value!,
            _ => throw new InvalidDataException("Unsupported TOML key."),
        };
    }

    private static object Value(ValueSyntax syntax)
    {
        if (syntax is ArraySyntax array)
        {
            var values = new TomlArray();
            foreach (var item in array.Items)
            {
                values.Add(Value(item.Value!));
            }

            return values;
        }

        if (syntax is InlineTableSyntax inline)
        {
            var table = new TomlTable();
            Fill(table, inline.Items.Select(item => item.KeyValue!));
            return table;
        }

        return syntax switch
        {
            StringValueSyntax text => text.Value!,
            BooleanValueSyntax boolean => boolean.Value,
            IntegerValueSyntax integer => integer.Value,
            FloatValueSyntax number => number.Value,
            DateTimeValueSyntax dateTime => dateTime.Value,
            _ => throw new InvalidDataException("Unsupported TOML value."),
        };
    }

    internal static string Encode(TomlTable table)
    {
        var output = new StringBuilder();

        void WriteTable(TomlTable current, string[] path)
        {
            if (path.Length != 0)
            {
                output.Append('[').Append(string.Join(".", path.Select(Key))).Append("]\n");
            }

            // Plain entries go first because every key/value after a header belongs to that
            // header; writing them after a sub-table would move them into it.
            foreach (var item in current.Where(item => item.Value is not TomlTable))
            {
                output.Append(Key(item.Key)).Append(" = ").Append(Scalar(item.Value)).Append('\n');
            }

            foreach (var item in current.Where(item => item.Value is TomlTable))
            {
                // The child's full path is passed down, so a table at root→a→b gets the header
                // [a.b].
                WriteTable((TomlTable)item.Value, path.Concat(new[] { item.Key }).ToArray());
            }
        }

        WriteTable(table, System.Array.Empty<string>());
        return output.ToString();
    }

    private static string Key(string value)
    {
        return BareKeySyntax.IsBareKey(value) ? value : Quote(value);
    }

    private static string Quote(string value)
    {
        return TomlFormatHelper.ToString(value, TomlPropertyDisplayKind.Default);
    }

    private static string Float(double value)
    {
        if (double.IsNaN(value))
        {
            return "nan";
        }

        if (double.IsInfinity(value))
        {
            return value > 0 ? "inf" : "-inf";
        }

        var text = value.ToString("G17", CultureInfo.InvariantCulture);
        // G17 keeps enough digits to read the same double back, but whole values print without a
        // point: 3.0 becomes "3", which TOML would read as an integer, so ".0" is appended;
        // "1E+20" already has an exponent and is left alone.
        if (text.AsSpan().IndexOfAny('.', 'e', 'E') < 0)
        {
            return text + ".0";
        }

        return text;
    }

    private static string Scalar(object value)
    {
        return value switch
        {
            TomlTable table => "{ " + string.Join(", ", table.Select(item => Key(item.Key) + " = " + Scalar(item.Value))) + " }",
            TomlArray array => "[" + string.Join(", ", array.Select(Scalar!)) + "]",
            TomlTableArray tables => "[" + string.Join(", ", tables.Select(item => Scalar(item))) + "]",
            string text => Quote(text),
            bool boolean => TomlFormatHelper.ToString(boolean),
            long integer => TomlFormatHelper.ToString(integer, TomlPropertyDisplayKind.Default),
            double number => Float(number),
            TomlDateTime dateTime => TomlFormatHelper.ToString(dateTime),
            _ => throw new InvalidDataException("Unsupported TOML value."),
        };
    }
}
