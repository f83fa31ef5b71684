/*
 * Runs several of the string-driven query extensions over four in-memory people and prints each
 * call's text beside its result. AsQueryable gives the extensions an IQueryable to work on, and
 * Print turns whatever comes back into a single console line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.galnotia.sw.core.net.http.StringToExpression;

namespace Example
{
    public class Address
    {
        public string City { get; set; }
    }

    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public string Kind { get; set; }
        public Address Address { get; set; }

        public override string ToString()
        {
            return Name + Id;
        }
    }

    static class Program
    {
        static void Main()
        {
            var people = new List<Person>
            {
                new Person { Id = 1, Name = "Ann", Age = 30, Kind = "A", Address = new Address { City = "Oslo" } },
                new Person { Id = 2, Name = "Bob", Age = 20, Kind = "B", Address = new Address { City = "Rome" } },
                new Person { Id = 3, Name = "Cid", Age = 40, Kind = "A", Address = new Address { City = "Oslo" } },
                new Person { Id = 4, Name = "Ann", Age = 25, Kind = "B", Address = new Address { City = "Rome" } },
            }.AsQueryable();

            // Ann1 matches (Ann, and 30 > 26), and so does Cid3. Ann4 fails the age test at 25.
            Print("Where(\"#eq(Name,Ann) && #gt(Age,26) || #eq(Name,Cid)\")", people.Where("#eq(Name,Ann) && #gt(Age,26) || #eq(Name,Cid)"));
            // Sorts by Name, then by Age descending because of the minus sign, so Ann1 (30) comes
            // before Ann4 (25).
            Print("OrderBy(\"Name,-Age\")", people.OrderBy("Name,-Age"));
            // Name keeps its own name as a column, while Address.City is renamed Town.
            Print("Select(\"Name, Address.City as Town\")", people.Select("Name, Address.City as Town"));
            // The groups come back untyped, so each one is cast to IEnumerable and its Key is read
            // by reflection.
            Print("GroupBy(\"Kind, Address.City\")", people.GroupBy("Kind, Address.City").Cast<IEnumerable>()
                .Select(g => g.GetType().GetProperty("Key").GetValue(g) + ": " + string.Join(" ", g.Cast<object>())));
            Print("Count(\"#eq(Name,Ann)\")", people.Count("#eq(Name,Ann)"));
            // Age over 21 keeps Ann1, Cid3 and Ann4. Descending age orders them Cid3, Ann1, Ann4,
            // and taking two prints Cid3, Ann1.
            Print("EvaluateQuery(\"$where[#gt(Age,21)]$orderby[-Age]$take[2]\")", people.EvaluateQuery("$where[#gt(Age,21)]$orderby[-Age]$take[2]"));
        }

        static void Print(string call, object result)
        {
            // A sequence prints as its items joined by commas. A single value, such as the count
            // of 2, prints through ToString.
            var text = result is IEnumerable items ? string.Join(", ", items.Cast<object>()) : result.ToString();
            Console.WriteLine(call + " => " + text);
        }
    }
}
