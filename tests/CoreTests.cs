/*
 * xUnit tests of core helpers. They pin how DateRange builds and intersects ranges, that the cache
 * computes each key once, how the equality and predicate helpers treat null, and that permission
 * checks follow the roles of the principal an operation runs under.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using LorraRex.Core.Caching;
using LorraRex.Core.Operations;
using LorraRex.Core.Permissions;
using LorraRex.Core.Support;
using Xunit;

namespace IQRetail.Tests
{
    public class CoreTests
    {
        [Fact]
        public void DateRangeMonthsStartOnTheFirstAndEndOnTheLastTickOfTheDay()
        {
            // Ranges end on the last tick of their final day, 23:59:59.9999999; on 20 May,
            // LastNMonths(2) runs from 1 March to the end of 20 May.
            var today = DateTime.Now.Date;
            var firstOfMonth = new DateTime(today.Year, today.Month, 1);

            var lastMonths = DateRange.LastNMonths(2);
            Assert.Equal(firstOfMonth.AddMonths(-2), lastMonths.Start);
            Assert.Equal(today.AddDays(1).AddTicks(-1), lastMonths.End);

            var fullMonth = DateRange.ThisFullMonth();
            Assert.Equal(firstOfMonth, fullMonth.Start);
            Assert.Equal(firstOfMonth.AddMonths(1).AddTicks(-1), fullMonth.End);
        }

        [Fact]
        public void DateRangeOverlapTakesTheLaterStartAndTheEarlierEnd()
        {
            var march = new DateRange { Start = new DateTime(2026, 3, 1), End = new DateTime(2026, 3, 31) };
            // A null End is open-ended: against March the overlap is 15 to 31 March, against
            // another open range it stays open, and ranges that don't meet give null.
            var fromMid = new DateRange { Start = new DateTime(2026, 3, 15), End = null };
            var april = new DateRange { Start = new DateTime(2026, 4, 1), End = new DateTime(2026, 4, 30) };

            var overlap = fromMid.GetOverlap(march);
            Assert.Equal(new DateTime(2026, 3, 15), overlap.Start);
            Assert.Equal(new DateTime(2026, 3, 31), overlap.End);

            var open = fromMid.GetOverlap(new DateRange { Start = new DateTime(2026, 1, 1) });
            Assert.Equal(new DateTime(2026, 3, 15), open.Start);
            Assert.Null(open.End);

            Assert.Null(march.GetOverlap(april));
        }

        [Fact]
        public void InprocessCacheComputesEachKeyOnceWithItsComparer()
        {
            foreach (var threadSafe in new[] { false, true })
            {
                var calls = new List<string>();
                // The factory appends the call count, so a recomputed key would show a new number;
                // ABC reuses the abc entry through the ignore-case comparer.
                var cache = InprocessCache.Get<string, string>(key => { calls.Add(key); return key.ToUpperInvariant() + calls.Count; }, StringComparer.OrdinalIgnoreCase, threadSafe);

                Assert.Equal("ABC1", cache["abc"]);
                Assert.Equal("ABC1", cache["ABC"]);
                Assert.Equal("XYZ2", cache["xyz"]);
                Assert.Equal(new[] { "abc", "xyz" }, calls);
            }
        }

        [Fact]
        public void EqualityHelpersTellANullFromAnObjectAndHashANullMember()
        {
            Assert.False(OperatorOverloading.OperatorEquals(null, "a"));
            Assert.True(OperatorOverloading.OperatorEquals(null, null));

            // Two customers with a null Name compare equal and hash without throwing, so Distinct
            // leaves 2.
            var customers = new[] { new Customer(), new Customer(), new Customer { Name = "ann" } };
            Assert.Equal(2, customers.Distinct(SingleMemberEqualityComparer.For<Customer, string>(c => c.Name)).Count());
        }

        [Fact]
        public void CombinedPredicatesRunInTheirGivenOrderSoAGuardComesFirst()
        {
            // Reading c.Name.Length on null would throw, so a false result for null shows that the
            // guard runs first and stops the rest.
            var named = new AndPredicatesTogether<Customer>(c => c != null, c => c.Name.Length > 0).GetCombinedExpression().Compile();

            Assert.False(named(null));
            Assert.True(named(new Customer { Name = "ann" }));
        }

        [Fact]
        public void SelectorsOfAnyResultTypeEnumerateAsObjectSelectors()
        {
            // The decimal Balance selector is boxed to object, so both selectors fit one
            // collection and compile to values of their own types.
            var selectors = new ExpressionsCollectionBuilder<Customer>().Add(c => c.Balance).Add(c => c.Name).ToList();

            Assert.Equal(new object[] { 2.5m, "ann" }, selectors.Select(s => s.Compile()(new Customer { Name = "ann", Balance = 2.5m })));
        }

        [Fact]
        public void AnUnknownTypeNameIsAFailedParse()
        {
            Type type;
            Assert.False(PrimitivesParser.Get<Type>()("No.Such.Type", out type));
            Assert.True(PrimitivesParser.Get<Type>()("System.String", out type));
            Assert.Equal(typeof(string), type);
        }

        [Fact]
        public void PermissionsReachedThroughAnExpressionFollowTheUsersRoles()
        {
            // Rights come from the roles of the principal the operation runs under: a clerk can
            // view Name but not edit it, and adding manager allows that edit but still hides
            // Notes.
            using (Operation.CreateOperationFor(new GenericPrincipal(new GenericIdentity("ann"), new[] { "clerk" })))
            {
                Assert.True(PermissionsProvider.CanView<Customer, string>(c => c.Name));
                Assert.False(PermissionsProvider.CanEdit<Customer, string>(c => c.Name));
                Assert.True(PermissionsProvider.CanEdit<Customer, object>(c => c.Balance));
                Assert.False(PermissionsProvider.CanView<Customer, string>(c => c.Notes));
            }
            using (Operation.CreateOperationFor(new GenericPrincipal(new GenericIdentity("bob"), new[] { "clerk", "manager" })))
            {
                Assert.True(PermissionsProvider.CanEdit<Customer, string>(c => c.Name));
                Assert.False(PermissionsProvider.CanView<Customer, object>(c => c.Notes));
            }
        }
    }
}
