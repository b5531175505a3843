/*
 * Carries a converted value and whether conversion succeeded; Result has no meaning when
 * ParseSuccess is false.
 */
namespace quatevio.Common.Xml.String
{
    public class ParseResult<T>
    {
        public T Result { get; set; }
        public bool ParseSuccess { get; set; }
    }
}
