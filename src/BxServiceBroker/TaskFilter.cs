/*
 * Before each action, builds an ActionTaskInfo and asks ModuleManager about the licence, then
 * either refuses with 403 or stores the task in the request's properties. After the action, fills
 * in the exception and, when enabled, the input and output, then reports the end.
 */
using BxServiceBroker.Admin.Data;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace BxServiceBroker
{
    /// <summary>
    /// Makes every module request a task: checked against the module's licence, tracked and logged.
    /// </summary>
    public class TaskFilter : ActionFilterAttribute
    {
        protected const string TASKPROPERTY = "BxServiceBroker.Task";
        protected ModuleManager myModuleManager;

        public TaskFilter(ModuleManager moduleManager)
        {
            myModuleManager = moduleManager;
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            HttpControllerDescriptor controller = actionContext.ControllerContext.ControllerDescriptor;
            // Module is the controller assembly's simple name and Page joins the controller and
            // action names, so Test/Hello becomes Test_Hello.
            ActionTaskInfo ti = new ActionTaskInfo(Thread.CurrentThread)
            {
                ID = Guid.NewGuid().ToString(),
                Module = controller.ControllerType.Assembly.GetName().Name,
                Page = String.Format("{0}_{1}", controller.ControllerName, actionContext.ActionDescriptor.ActionName),
                Start = DateTime.Now
            };
            if (!myModuleManager.CheckLicense(controller.ControllerType.Assembly.FullName, ti))
            {
                // Setting Response here short-circuits Web API: neither the action nor this
                // filter's OnActionExecuted runs. Because no task was started, nothing is counted
                // or logged, which the refusal test checks.
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return;
            }
            actionContext.Request.Properties[TASKPROPERTY] = ti;
            myModuleManager.TaskStarted(ti);
        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            ActionTaskInfo ti = (ActionTaskInfo)actionExecutedContext.Request.Properties[TASKPROPERTY];
            if (actionExecutedContext.Exception != null) ti.Exception = actionExecutedContext.Exception.ToString();
            // Only with this flag are the arguments stored, as JSON, and the response body, read
            // as text. On an exception Response is null and Output stays unset.
            if (myModuleManager.LogInputOutputData)
            {
                ti.Input = JsonConvert.SerializeObject(actionExecutedContext.ActionContext.ActionArguments);
                if (actionExecutedContext.Response != null && actionExecutedContext.Response.Content != null)
                {
                    ti.Output = actionExecutedContext.Response.Content.ReadAsStringAsync().Result;
                }
            }
            myModuleManager.TaskEnded(ti);
        }
    }
}
