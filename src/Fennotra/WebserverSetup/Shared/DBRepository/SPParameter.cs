/*
 * One command parameter; a null Value is sent as SQL NULL.
 */
namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public class SPParameter
    {
        public string ParamName { get; set; }
        public object Value { get; set; }
    }
}
