/*
 * Maps five authorized POST routes under API/Table to inherited core handlers for table fields,
 * search, update, insert and delete. Each action binds its own JSON body type and returns the
 * handler's result unchanged, adding no logic of its own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Dramedor.R2API.Controllers
{
    public sealed class TablesController : R2OperationsControllerBase
    {
        [HttpPost("API/Table/Fields")]
        [Authorize]
        public IActionResult Fields([FromBody] TableFieldsBody body) =>
            GetTableFieldsCore(body);

        [HttpPost("API/Table/Search")]
        [Authorize]
        public IActionResult Search([FromBody] TableSearchBody body) =>
            SearchTableCore(body);

        [HttpPost("API/Table/Update")]
        [Authorize]
        public IActionResult Update([FromBody] TableUpdateBody body) =>
            UpdateTableCore(body);

        [HttpPost("API/Table/Insert")]
        [Authorize]
        public IActionResult Insert([FromBody] TableInsertBody body) =>
            InsertTableCore(body);

        [HttpPost("API/Table/Delete")]
        [Authorize]
        public IActionResult Delete([FromBody] TableDeleteBody body) =>
            DeleteTableCore(body);
    }
}
