using System;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.ClearAndInitDataPlugIn;
using Kingdee.BOS.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 每个作业一个测试，经ClearAndInitDataService如宿主般调用，每个测试一个新数据库和新ContextId
    /// </summary>
    public class ServiceTests
    {
        private readonly IClearAndInitData _service = new ClearAndInitDataService();

        public static Context NewDatabase(params string[] dataFiles)
        {
            return ExampleHost.CreateDatabase("t" + Guid.NewGuid().ToString("N"), dataFiles);
        }

        [Fact]
        public void VerifyAuthCode_RefusesWrongCodeAndEveryCodeWhenNothingSaved()
        {
            Context ctx = NewDatabase();
            Assert.False(_service.VerifyAuthCode(ctx, "123456"));
            Assert.False(_service.VerifyAuthCode(ctx, ""));

            // The saved value is compared with the salted hash, so the code in plain text is refused.
            new UserParameterService().Save(ctx, "ClearAndInitDataAuthCode", -1L, "123456");
            Assert.False(_service.VerifyAuthCode(ctx, "123456"));
        }
    }
}
