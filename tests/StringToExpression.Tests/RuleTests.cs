/*
 * Checks the query rules with xUnit theories over the People data and over two Item rows that
 * differ in every member. Each Where theory renders the filtered people and compares the text. The
 * Item theory expects exactly the second row, whose members hold the values written in the
 * queries. Chain anchors run through EvaluateQuery, and the last test asserts the exception type
 * for each malformed input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.galnotia.sw.core.net.http.StringToExpression;
using com.galnotia.sw.core.net.http.StringToExpression.Design;
using Xunit;

namespace StringToExpression.Tests
{
    public enum Level
    {
        Low,
        High
    }

    public class Item
    {
        public int Id { get; set; }
        public Level Level { get; set; }
        public Guid Key { get; set; }
        public DateTime When { get; set; }
        public TimeSpan Span { get; set; }
        public char Letter { get; set; }
        public decimal Price { get; set; }
        public double Ratio { get; set; }
        public bool Flag { get; set; }
        public DateTime? MaybeWhen { get; set; }
        public decimal? MaybePrice { get; set; }
        public int[] Numbers { get; set; }
        /// <summary>
        /// Its static type is IEnumerable&lt;int&gt; rather than an array, so the queries index and
        /// sum a general sequence.
        /// </summary>
        public IEnumerable<int> Seq => Numbers;

        public override string ToString()
        {
            return "Item" + Id;
        }
    }

    /// <summary>
    /// The rules the queries rest on: the comparisons and their operators, member paths, member
    /// types, the anchors of a chain, and the mistakes that must fail with an exception.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Traces: Name[1] is the second char, 'n' for Ann and 'o' for Bob. Name.ToUpper{} calls
        /// the method using braces. 10+10 is computed to 20, the Score of Ann1. Orders.$any[...]
        /// holds only for Bob2, whose order of 50 is over 10.
        /// </summary>
        [Theory]
        [InlineData("#neq(Name,Ann)", "Bob2, Cid3")]
        [InlineData("#gte(Age,30)", "Ann1, Cid3")]
        [InlineData("#lt(Age,25)", "Bob2")]
        [InlineData("#lte(Age,25)", "Bob2, Ann4")]
        [InlineData("#contains(Name,n)", "Ann1, Ann4")]
        [InlineData("#startswith(Name,B)", "Bob2")]
        [InlineData("(#eq(Id,1) || #eq(Id,2)) && #eq(Name,Bob)", "Bob2")]
        [InlineData("#eq(Name[1],n)", "Ann1, Ann4")]
        [InlineData("#eq(Name.ToUpper{},BOB)", "Bob2")]
        [InlineData("#eq(Address.City,Rome)", "Bob2, Ann4")]
        [InlineData("#eq(Score,10+10)", "Ann1")]
        [InlineData("Orders.$any[#gt(Total,10)]", "Bob2")]
        public void Where_reads_comparisons_grouping_and_member_paths(string query, string expected)
        {
            Assert.Equal(expected, People.Render(People.Source().Where(query)));
        }

        [Fact]
        public void Backslash_keeps_a_parenthesis_in_a_value()
        {
            // The second name ends in a parenthesis, the character that would otherwise close the
            // comparison.
            var source = new List<Person> { new Person { Id = 1, Name = "Ann" }, new Person { Id = 2, Name = "Ann)" } }.AsQueryable();

            // The C# literal reads #eq(Name,Ann\)). The backslash makes the first ) part of the
            // value, so only the person with Id 2 matches.
            Assert.Equal("Ann)2", People.Render(source.Where("#eq(Name,Ann\\))")));
        }

        /// <summary>
        /// Each value is written the way its member type reads it: an enum name, a Guid, a date, a
        /// TimeSpan, a char, a decimal, a double, a bool, and nullable date and decimal.
        /// Numbers[12] is the last of 13 numbers: 13 for Item1 and 14 for Item2. Seq[0] is 1 and 2.
        /// Seq.Sum is 91 over 1..13 and 104 over 2..14, so only Item2 is over 100.
        /// </summary>
        [Theory]
        [InlineData("#eq(Level,High)")]
        [InlineData("#eq(Key,00000000-0000-0000-0000-000000000002)")]
        [InlineData("#eq(When,2020-01-02)")]
        [InlineData("#eq(Span,00:00:02)")]
        [InlineData("#eq(Letter,b)")]
        [InlineData("#eq(Price,2.5)")]
        [InlineData("#eq(Ratio,2.5)")]
        [InlineData("#eq(Flag,true)")]
        [InlineData("#eq(MaybeWhen,2020-01-02)")]
        [InlineData("#eq(MaybePrice,2.5)")]
        [InlineData("#eq(Numbers[12],14)")]
        [InlineData("#eq(Numbers[12].ToString{},14)")]
        [InlineData("#eq(Seq[0],2)")]
        [InlineData("#gt(Seq.Sum{},100)")]
        public void Values_are_read_as_the_member_type_through_arrays_sequences_and_their_methods(string query)
        {
            // Single also proves that Item1 does not match.
            Assert.Equal(2, Items().Where(query).Single().Id);
        }

        [Fact]
        public void Select_and_GroupBy_read_arrays_sequences_and_their_methods()
        {
            // In Select a method call takes parentheses where Where used braces, and as names each
            // column.
            Assert.Equal("{F=1, T=13, S=91}, {F=2, T=14, S=104}", People.Render(Items().Select("Seq[0] as F, Numbers[12].ToString() as T, Seq.Sum() as S")));
            // Without as, a key is named after the last part of its path. Seq.Sum() becomes Sum()
            // and Numbers[12].ToString() becomes ToString(), while Seq[0] keeps its index.
            Assert.Equal("{Sum()=91, Seq[0]=1, ToString()=13}:[Item1], {Sum()=104, Seq[0]=2, ToString()=14}:[Item2]", People.Render(Items().GroupBy("Seq.Sum(), Seq[0], Numbers[12].ToString()")));
        }

        static IQueryable<Item> Items()
        {
            return new List<Item>
            {
                new Item { Id = 1, Level = Level.Low, Key = new Guid("00000000-0000-0000-0000-000000000001"), When = new DateTime(2020, 1, 1), Span = TimeSpan.FromSeconds(1), Letter = 'a', Price = 1.5m, Ratio = 1.5, Flag = false, MaybeWhen = new DateTime(2020, 1, 1), MaybePrice = 1.5m, Numbers = Enumerable.Range(1, 13).ToArray() },
                new Item { Id = 2, Level = Level.High, Key = new Guid("00000000-0000-0000-0000-000000000002"), When = new DateTime(2020, 1, 2), Span = TimeSpan.FromSeconds(2), Letter = 'b', Price = 2.5m, Ratio = 2.5, Flag = true, MaybeWhen = new DateTime(2020, 1, 2), MaybePrice = 2.5m, Numbers = Enumerable.Range(2, 13).ToArray() },
            }.AsQueryable();
        }

        /// <summary>
        /// Traces: $skipwhile drops Ann1 and Bob2 (Id under 3). $reverse[] then $take[1] leaves
        /// Ann4. $distinct[Name] keeps the first Ann. Empty brackets mean no predicate. $all and
        /// $any yield a bool, rendered as True.
        /// </summary>
        [Theory]
        [InlineData("$skipwhile[#lt(Id,3)]", "Cid3, Ann4")]
        [InlineData("$takewhile[#lt(Id,3)]", "Ann1, Bob2")]
        [InlineData("$single[#eq(Id,2)]", "Bob2")]
        [InlineData("$first[]", "Ann1")]
        [InlineData("$last[#eq(Name,Ann)]", "Ann4")]
        [InlineData("$all[#gt(Age,10)]", "True")]
        [InlineData("$any[]", "True")]
        [InlineData("$skip[3]", "Ann4")]
        [InlineData("$reverse[]$take[1]", "Ann4")]
        [InlineData("$distinct[Name]", "Ann1, Bob2, Cid3")]
        [InlineData("$select[Name]", "Ann, Bob, Cid, Ann")]
        public void Chain_anchors(string query, string expected)
        {
            Assert.Equal(expected, People.Render(People.Source().EvaluateQuery(query)));
        }

        [Fact]
        public void Harmless_mistakes_throw()
        {
            var source = People.Source();

            // Text of only whitespace counts as missing and throws ArgumentNullException, and so
            // does an empty chain given to CollectionMethodEvaluator.
            Assert.Throws<ArgumentNullException>(() => source.Where(" "));
            Assert.Throws<ArgumentNullException>(() => new CollectionMethodEvaluator(source.Expression, ""));
            // An unknown anchor, a step without its $ sign, an unknown member and an unknown
            // comparison name each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => source.EvaluateQuery("$foo[1]"));
            Assert.Throws<ArgumentException>(() => source.EvaluateQuery("where[#eq(Id,1)]"));
            Assert.Throws<ArgumentException>(() => source.Where("Foo.$any[]"));
            Assert.Throws<ArgumentException>(() => source.Where("#foo(Name,Ann)"));
        }
    }
}
