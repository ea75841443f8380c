using System.Collections.Generic;
using Torlero.CSharp.Common.Other;
using Xunit;

namespace Torlero.CSharp.Common.Tests
{
    public class OtherTests
    {
        [Fact]
        public void GetSubTreeNodeConfigStr_KeepsNestedBracketsWhole()
        {
            Assert.Equal(new List<string> { "a", "b:{x,y:{1,2}}", "c" }, Global.GetSubTreeNodeConfigStr("a,b:{x,y:{1,2}},c"));
        }
    }
}
