using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTo.Bridge {
internal sealed partial class ObsClient {
 public Task<string> ApplyFrameLayoutAsync(IEnumerable<FrameDescriptor> frames,AppConfig config,bool onlyAllowed,CancellationToken cancellationToken){ throw new NotImplementedException("issue 5"); }
 public Task<string> RestoreFrameLayoutAsync(AppConfig config,CancellationToken cancellationToken){ throw new NotImplementedException("issue 5"); }
 public Task RecoverCameraTransactionsAsync(AppConfig config,CancellationToken cancellationToken){ throw new NotImplementedException("issue 5"); }
 public Task<string> ApplyAvatarAsync(bool enabled,string url,string widgetUrl,AppConfig config,CancellationToken cancellationToken){ throw new NotImplementedException("issue 8"); }
}
}
