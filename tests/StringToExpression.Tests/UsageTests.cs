/*
 * Exercises each string extension and CollectionMethodEvaluator against the four people from
 * People.Source, then compares the rendered result or the returned value. Sequence results go
 * through People.Render, while single results such as counts, bools and people are asserted
 * directly. The two evaluator tests build an expression on the source's own Expression and run it
 * through the same provider: CreateQuery for a sequence and Execute for a single value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using com.galnotia.sw.core.net.http.StringToExpression;
using com.galnotia.sw.core.net.http.StringToExpression.Design;
using Xunit;

namespace StringToExpression.Tests
{
    /// <summary>
    /// One test for each extension method and for the chain evaluator, called as a user of the
    /// library calls it, with the tests of its faults beside it.
    /// </summary>
    public class UsageTests
    {
        /// <summary>
        /// Orders.Count{} is 2 only for Bob2. Parent is nullable and set only for Ann1, to 2, which
        /// passes all five comparisons: over 1, at least 2, under 3, at most 2 and not 3.
        /// </summary>
        [Theory]
        [InlineData("#eq(Name,Ann) && #gt(Age,26) || #eq(Name,Cid)", "Ann1, Cid3")]
        [InlineData("#gt(Orders.Count{},1)", "Bob2")]
        [InlineData("#eq(Parent,2)", "Ann1")]
        [InlineData("#gt(Parent,1) && #gte(Parent,2) && #lt(Parent,3) && #lte(Parent,2) && #neq(Parent,3)", "Ann1")]
        public void Where_filters(string query, string expected)
        {
            Assert.Equal(expected, People.Render(People.Source().Where(query)));
        }

        [Fact]
        public async Task Where_throws_on_text_outside_a_comparison_instead_of_hanging()
        {
            // The word and is not an operator here. The query runs on a worker task so that a
            // parser stuck on it fails the test after 10 seconds instead of blocking the whole
            // run.
            var run = Task.Run(() => People.Source().Where("#eq(Name,Ann) and #gt(Age,3)"));

            // WhenAny returns run only if it finished before the delay. The await that follows
            // then rethrows its exception.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))));
            await Assert.ThrowsAsync<ArgumentException>(() => run);
        }

        /// <summary>
        /// Orders.Count() is 0 for Cid3, who has no orders. Unnamed columns take the member's name,
        /// and as renames Address.City to Town.
        /// </summary>
        [Theory]
        [InlineData("Name, Age", "{Name=Ann, Age=30}, {Name=Bob, Age=20}, {Name=Cid, Age=40}, {Name=Ann, Age=25}")]
        [InlineData("Address.City as Town", "{Town=Oslo}, {Town=Rome}, {Town=Oslo}, {Town=Rome}")]
        [InlineData("Orders.Count() as N, Name.ToUpper() as U", "{N=1, U=ANN}, {N=2, U=BOB}, {N=0, U=CID}, {N=1, U=ANN}")]
        public void Select_projects(string query, string expected)
        {
            Assert.Equal(expected, People.Render(People.Source().Select(query)));
        }

        [Fact]
        public void GroupBy_groups_by_one_key_or_by_equal_values_of_several()
        {
            // A single key groups by the plain value, so the key prints as Ann. Two keys produce a
            // key object whose properties are named after the last part of each path, here Kind
            // and City.
            Assert.Equal("Ann:[Ann1, Ann4], Bob:[Bob2], Cid:[Cid3]", People.Render(People.Source().GroupBy("Name")));
            Assert.Equal("{Kind=A, City=Oslo}:[Ann1, Cid3], {Kind=B, City=Rome}:[Bob2, Ann4]",
                People.Render(People.Source().GroupBy("Kind, Address.City")));
        }

        [Fact]
        public void OrderBy_sorts_by_each_key_with_minus_descending()
        {
            // Ann1 (Age 30) comes before Ann4 (25) because the minus sorts Age descending within
            // equal names.
            Assert.Equal("Ann1, Ann4, Bob2, Cid3", People.Render(People.Source().OrderBy("Name,-Age")));
        }

        [Fact]
        public void SkipWhile_skips_the_leading_matches()
        {
            Assert.Equal("Cid3, Ann4", People.Render(People.Source().SkipWhile("#lt(Id,3)")));
        }

        [Fact]
        public void TakeWhile_takes_the_leading_matches()
        {
            Assert.Equal("Ann1, Bob2", People.Render(People.Source().TakeWhile("#lt(Id,3)")));
        }

        [Fact]
        public void SingleOrDefault_gives_the_match_or_null()
        {
            // Gives null rather than throwing when no Id is 9.
            Assert.Equal(2, People.Source().SingleOrDefault("#eq(Id,2)").Id);
            Assert.Null(People.Source().SingleOrDefault("#eq(Id,9)"));
        }

        [Fact]
        public void FirstOrDefault_gives_the_first_match()
        {
            Assert.Equal(1, People.Source().FirstOrDefault("#eq(Name,Ann)").Id);
        }

        [Fact]
        public void LastOrDefault_gives_the_last_match()
        {
            Assert.Equal(4, People.Source().LastOrDefault("#eq(Name,Ann)").Id);
        }

        [Fact]
        public void Take_takes_a_count_and_rejects_other_text()
        {
            Assert.Equal("Ann1, Bob2", People.Render(People.Source().Take("2")));
            // The count is parsed as an integer, so x throws FormatException.
            Assert.Throws<FormatException>(() => People.Source().Take("x"));
        }

        [Fact]
        public void Skip_skips_a_count()
        {
            Assert.Equal("Ann4", People.Render(People.Source().Skip("3")));
        }

        [Fact]
        public void Any_tells_whether_one_matches()
        {
            // Cid3, at 40, is the only match.
            Assert.True(People.Source().Any("#gt(Age,35)"));
        }

        [Fact]
        public void All_tells_whether_every_one_matches()
        {
            // Bob2 at 20 fails, and so does Ann4, since 25 is not greater than 25.
            Assert.False(People.Source().All("#gt(Age,25)"));
        }

        [Fact]
        public void Count_counts_matches_and_members_with_a_nested_method()
        {
            Assert.Equal(2, People.Source().Count("#eq(Name,Ann)"));
            // Orders.$any[] counts the people with at least one order, which is everyone but Cid3.
            Assert.Equal(3, People.Source().Count("Orders.$any[]"));
        }

        [Fact]
        public void Distinct_keeps_the_first_of_each_key()
        {
            Assert.Equal("Ann1, Bob2, Cid3", People.Render(People.Source().Distinct("Name")));
            // Ann1 is the first person in Oslo and Bob2 the first in Rome.
            Assert.Equal("Ann1, Bob2", People.Render(People.Source().Distinct("Address.City")));
        }

        [Fact]
        public void EvaluateQuery_runs_a_chain()
        {
            // Age over 21 keeps Ann1, Cid3 and Ann4. Descending age and taking two give Cid3,
            // Ann1. In the next call, $count ends the chain with the number 3 instead of a
            // sequence.
            Assert.Equal("Cid3, Ann1", People.Render(People.Source().EvaluateQuery("$where[#gt(Age,21)]$orderby[-Age]$take[2]")));
            Assert.Equal(3, People.Source().EvaluateQuery("$where[#gt(Age,21)]$count[]"));
            Assert.Equal("{Kind=A, City=Oslo}:[Ann1, Cid3], {Kind=B, City=Rome}:[Bob2, Ann4]",
                People.Render(People.Source().EvaluateQuery("$groupby[Kind, Address.City]")));
        }

        [Fact]
        public void CollectionMethodEvaluator_chains_every_step_onto_the_previous()
        {
            var source = People.Source();

            // Ascending Age over Ann1 (30), Cid3 (40) and Ann4 (25) puts Ann4 first, so taking two
            // gives Ann4, Ann1.
            var expression = new CollectionMethodEvaluator(source.Expression, "$where[#gt(Age,21)]$orderby[Age]$take[2]").Produce();

            Assert.Equal("Ann4, Ann1", People.Render(source.Provider.CreateQuery(expression)));
        }

        [Fact]
        public void CollectionMethodEvaluator_chains_a_single_value_step()
        {
            var source = People.Source();

            var expression = new CollectionMethodEvaluator(source.Expression, "$where[#eq(Kind,A)]$count[]").Produce();

            // A chain ending in $count yields a single value, so it runs through Execute rather
            // than CreateQuery. Ann1 and Cid3 are the two of kind A.
            Assert.Equal(2, source.Provider.Execute(expression));
        }
    }
}
