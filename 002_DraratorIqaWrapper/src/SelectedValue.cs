/*
 * Holds one control's unique id together with its selected value.
 */
namespace Drarator.Iqa.Wrapper
{
    public class SelectedValue
    {
        public string UnqiueControlId { get; set; }
        public string Value { get; set; }
    }
}
