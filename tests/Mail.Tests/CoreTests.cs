using Xunit;

namespace Mail.Tests
{
    public class CoreTests
    {
    }
}
