using DevExtreme.AspNet.Data.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Linq;
using System.Threading.Tasks;

namespace ComponentesComunLib.Models;

// This binder converts the query string parameters of the requests
// to the data operation settings (paging, filtering, sorting, aggregation, grouping, etc).
[ModelBinder(BinderType = typeof(DataSourceLoadOptionsBinder))]
public class DataSourceLoadOptions : DevExtreme.AspNet.Data.DataSourceLoadOptionsBase {

}

public class DataSourceLoadOptionsBinder : IModelBinder {
    public Task BindModelAsync(ModelBindingContext bindingContext) {
        var loadOptions = new DataSourceLoadOptions();
        // The parser asks for each option key one at a time; a missing key yields null through
        // FirstOrDefault and that option stays unset.
        DataSourceLoadOptionsParser.Parse(loadOptions, key => bindingContext.ValueProvider.GetValue(key).FirstOrDefault());
        // Binding always reports success, so a request with no load options still gets an empty
        // options object.
        bindingContext.Result = ModelBindingResult.Success(loadOptions);
        return Task.CompletedTask;
    }
}
