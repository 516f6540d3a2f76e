/*
 * Carries the generated SQL, its parameters, subtotal and link columns, and an error flag with
 * message for one IQA query.
 */
using Asi.Data;
using System.Collections.Generic;

namespace Drarator.Iqa.Wrapper
{
    public class IqaQueryDefinition
    {
        public string Sql { get; set; }

        public List<string> GroupColumns { get; set; }

        public Dictionary<string, string> LinkColumns { get; set; }

        public DataParameter[] SqlParameters { get; set; }

        public string ErrorMessage { get; set; }

        public bool Error { get; set; }

    }
}
