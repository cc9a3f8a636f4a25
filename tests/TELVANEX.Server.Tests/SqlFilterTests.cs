/*
 * Checks SqlHelper.GetFilterString on filters with typed parameters: how parameters are inlined as
 * literals, how [Table.Column] names, comparisons and logic are rewritten, and how a parameter of
 * expression type is removed.
 */
using System.Collections.Generic;
using TELVANEX.Server.Services;
using Xunit;

namespace TELVANEX.Server.Tests
{
    /// <summary>
    /// SqlHelper.GetFilterString: the parameters put in, the criteria parsed and written as SQL Server WHERE text.
    /// </summary>
    public class SqlFilterTests
    {
        private static string Filter(string filter, params (string Name, string Type, string Value)[] parameters)
        {
            var query = new SqlQuery { Filter = filter, Parameters = new List<SqlQueryParameter>() };
            foreach (var p in parameters) query.Parameters.Add(new SqlQueryParameter { Name = p.Name, Type = p.Type, Value = p.Value });
            return SqlHelper.GetFilterString(query).ToString();
        }

        [Fact]
        public void Parameters_Comparisons_AndLogic_BecomeSqlServerWhereText()
        {
            // Each comparison gets parentheses and [Table.Column] becomes [Table].[Column]. A
            // decimal is inlined bare, a string as N'...' with its quote doubled, and a boolean
            // true, below, as 1.
            Assert.Equal("(([Orders].[Amount] > 100) and ([Customers].[Name] = N'O''Brien'))",
                Filter("[Orders.Amount] > ?minAmount And [Customers.Name] = ?name", ("minAmount", "System.Decimal", "100"), ("name", "System.String", "O'Brien")));
            Assert.Equal("(([Orders].[Status] in (N'Open', N'Shipped')) or not (([Customers].[IsActive] = 1)))",
                Filter("[Orders.Status] In ('Open', 'Shipped') Or Not [Customers.IsActive] = ?active", ("active", "System.Boolean", "true")));
            // A #...# literal becomes a quoted timestamp with milliseconds, while a DateTime
            // parameter is inlined as its N'...' text.
            Assert.Equal("(([Orders].[OrderDate] between N'2024-01-01' and '2024-03-31T00:00:00.000') and ([Orders].[Weight] is not null))",
                Filter("[Orders.OrderDate] Between (?from, #2024-03-31#) And [Orders.Weight] Is Not Null", ("from", "System.DateTime", "2024-01-01")));
        }

        [Fact]
        public void ExpressionParameters_AreTakenOut_WithTheirComparison()
        {
            // A parameter of expression type removes the whole comparison that uses it, leaving
            // only the other term.
            Assert.Equal("([Orders].[Status] = N'Open')",
                Filter("[Orders.Amount] > ?x And [Orders.Status] = 'Open'", ("x", "DevExpress.DataAccess.Expression", null)));
        }
    }
}
