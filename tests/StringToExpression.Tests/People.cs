/*
 * Holds the test model and the fixed data every test queries, and renders results as the strings
 * the tests compare against. Source builds a fresh list on each call and wraps it with
 * AsQueryable, so no test sees changes made by another. Render walks groups and sequences
 * recursively through Join, so a group of people shows as its key followed by each person's
 * ToString value.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace StringToExpression.Tests
{
    public class Address
    {
        public string City { get; set; }
    }

    public class Order
    {
        public int Total { get; set; }
    }

    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public string Kind { get; set; }
        public Address Address { get; set; }
        public List<Order> Orders { get; set; }
        public int? Parent { get; set; }
        public long Score { get; set; }

        public override string ToString()
        {
            // Name followed by Id, for example Ann1. The expected strings in the tests are built
            // from these.
            return Name + Id;
        }
    }

    /// <summary>
    /// The four people the tests query: 1 Ann 30 A Oslo [5] Parent=2, 2 Bob 20 B Rome [50, 7],
    /// 3 Cid 40 A Oslo [], 4 Ann 25 B Rome [1].
    /// </summary>
    static class People
    {
        public static IQueryable<Person> Source()
        {
            return new List<Person>
            {
                new Person { Id = 1, Name = "Ann", Age = 30, Kind = "A", Address = new Address { City = "Oslo" }, Orders = Totals(5), Parent = 2, Score = 20 },
                new Person { Id = 2, Name = "Bob", Age = 20, Kind = "B", Address = new Address { City = "Rome" }, Orders = Totals(50, 7), Score = 10 },
                new Person { Id = 3, Name = "Cid", Age = 40, Kind = "A", Address = new Address { City = "Oslo" }, Orders = Totals(), Score = 30 },
                new Person { Id = 4, Name = "Ann", Age = 25, Kind = "B", Address = new Address { City = "Rome" }, Orders = Totals(1), Score = 5 },
            }.AsQueryable();
        }

        static List<Order> Totals(params int[] totals)
        {
            // Creates one Order per total, in the order given. Passing no totals gives an empty
            // list rather than null, as for Cid3.
            return totals.Select(x => new Order { Total = x }).ToList();
        }

        /// <summary>
        /// Renders a result as the tests expect it: a sequence as its items joined by ", ",
        /// a group as "Key:[items]", anything else by ToString.
        /// </summary>
        public static string Render(object result)
        {
            if (result == null) return "null";
            // The group's key and element types are not known here, so the IGrouping<,> interface
            // is found among the runtime type's interfaces and Key is read by reflection.
            var grouping = result.GetType().GetInterfaces().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IGrouping<,>));
            if (grouping != null)
                return grouping.GetProperty("Key").GetValue(result) + ":[" + Join((IEnumerable)result) + "]";
            // A string is itself a sequence of chars. It is excluded so that it prints whole
            // rather than as single letters joined by commas.
            if (result is IEnumerable items && !(result is string))
                return Join(items);
            return result.ToString();
        }

        static string Join(IEnumerable items)
        {
            // Each item goes back through Render, so groups nested inside a sequence also render
            // as Key:[items].
            return string.Join(", ", items.Cast<object>().Select(Render));
        }
    }
}
