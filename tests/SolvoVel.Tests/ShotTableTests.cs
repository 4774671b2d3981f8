/*
 * Checks ShotTable loading. A broken or unusable file falls back to the built-in rows, with
 * LoadError set and the file left as it was, and the launcher's default path yields the embedded
 * copy, which matches the built-in table. FromJson accepts comments and trailing commas. It keys
 * force rows by rounded wind, reads angle rows as cell pairs, and drops wind columns of the wrong
 * length or beyond ±10.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SolvoVel.Tests
{
    public class ShotTableTests
    {
        [Fact]
        public void BrokenFileFallsBackToTheBuiltInTableWithTheReason()
        {
            string path = Path.Combine(TestDirs.New(), ShotTable.FileName);
            File.WriteAllText(path, "{ \"rows\": [ ");
            var t = ShotTable.Load(path);
            // LoadError carries the reason, and FromFile being false marks the rows as the
            // built-in ones.
            Assert.NotNull(t.LoadError);
            Assert.False(t.FromFile);
            Assert.Equal(ShotTable.DefaultRows().Length, t.Rows.Count);
            Assert.Equal(ShotTable.DefaultNote, t.Note);

            // Valid JSON without a usable row: defaults too, and the file is left as it was.
            File.WriteAllText(path, "{ \"rows\": [ { \"forces\": [1, 2] } ] }");
            t = ShotTable.Load(path);
            Assert.NotNull(t.LoadError);
            // The twenty distances come from the built-in table, not from the file's unusable row.
            Assert.Equal(20, t.Distances.Length);
            // Falling back does not rewrite the unusable file.
            Assert.Equal("{ \"rows\": [ { \"forces\": [1, 2] } ] }", File.ReadAllText(path));

            // The launcher's own folder without a file: the embedded copy, which is the built-in table.
            var embedded = ShotTable.Load(ShotTable.DefaultPath());
            Assert.Null(embedded.LoadError);
            Assert.Equal(ShotTable.DefaultRows().Select(r => r.Label), embedded.Rows.Select(r => r.Label));
            Assert.Equal(ShotTable.DefaultRows().Select(r => r.Forces), embedded.Rows.Select(r => r.Forces));
        }

        [Fact]
        public void WindColumnsAreKeyedByRoundedWindAndBadColumnsDropped()
        {
            var t = ShotTable.FromJson(@"{
                // comments and trailing commas are allowed
                ""distances"": [1, 2, 3],
                ""rows"": [
                  { ""angle"": 45, ""byWind"": { ""0"": [10, 20, 30], ""2.004"": [11, null, 33], ""-1.5"": [1, 2], ""12"": [1, 2, 3] } },
                  { ""mode"": ""angle"", ""force"": 95, ""angles"": [[85, 97], null, [80, 96]] },
                ],
            }");
            // 2.004 is rounded to 2. The -1.5 column has two values for three distances and 12
            // lies outside ±10, so neither appears.
            Assert.Equal(new[] { 0.0, 2.0 }, t.Winds);
            var force = t.Rows[0];
            // At(wind) returns that column's cells, with null where the JSON held null.
            Assert.Equal(33, force.At(2)[2]?.Force);
            Assert.Null(force.At(2)[1]);
            Assert.Null(force.At(-1.5));                          // wrong length: dropped
            Assert.Null(force.At(12));                            // outside ±10: dropped
            var angle = t.Rows[1];
            Assert.Equal(ShotTable.RowMode.Angle, angle.Mode);
            Assert.Equal(90, angle.Angle);
            // An angle-mode row's pairs such as [85, 97] become ShotCell values.
            Assert.Equal(new ShotCell(85, 97), angle.At(0)[0]);
            // A wind of 1.5 maps to index 1, the column for wind 2.
            Assert.Equal(1, t.WindIndex(1.5));
            // Negative winds are written with the Unicode minus sign, not a hyphen.
            Assert.Equal("−1.5", ShotTable.WindText(-1.5));
        }
    }
}
