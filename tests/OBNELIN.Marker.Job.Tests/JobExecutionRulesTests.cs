/*
 * Tests the rules of a job run as static calls, with no job or device built. The calls are the
 * validator factory, the collection of validation errors, the resolution of executor options, and
 * the creation and allocation of list pools. A last test reads a stored Version back. Every test
 * builds its own inputs, and the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Job.Executor.FlowManagement;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Job.Serialization;
using OBNELIN.Marker.Job.Validation;
using OBNELIN.Marker.Profile.Model;
using Newtonsoft.Json;
using Xunit;

// The jobs themselves (create, validate, save, load, run) pass MarkerPen, a WPF-bound type that
// cannot load under Mono; these tests cover the rules of the run and the validation that do not.
public class JobExecutionRulesTests
{
    [Fact]
    public void ValidationCreatesOneValidatorPerCategoryWhateverNamesTheCallerUses()
    {
        var errors = new ValidationErrors();
        // All gives seven validators. A set of three flags gives the validators in one fixed
        // order: Geometry, Laser, OpenPath. That is not the order in which the flags are written.
        // None gives no validators.
        Assert.Equal(7, ValidatorFactory.CreateValidators(JobValidatorCategory.All, errors).Count);

        var validators = ValidatorFactory.CreateValidators(JobValidatorCategory.LaserPen | JobValidatorCategory.PathsClosed | JobValidatorCategory.Geometry, errors);
        Assert.Equal(new[] { typeof(GeometryValidator), typeof(LaserValidator), typeof(OpenPathValidator) }, validators.Select(x => x.GetType()));
        Assert.Empty(ValidatorFactory.CreateValidators(JobValidatorCategory.None, errors));
    }

    [Fact]
    public void ValidationErrorsKeepEachMessageOnceAndTheirCategories()
    {
        var errors = new ValidationErrors();
        // With no errors, the text part of the report is empty.
        Assert.Equal("", errors.FullError("job").Item2);

        errors.AddError("element 'A' is outside the field", JobValidatorCategory.Geometry);
        // The repeated message is kept once. The error with category None adds no category, so the
        // only category reported is Geometry. The text names the job in quotes.
        errors.AddError("element 'A' is outside the field", JobValidatorCategory.Geometry);
        errors.AddError("no scan controller", JobValidatorCategory.None);
        var (categories, text) = errors.FullError("job");

        Assert.Equal(JobValidatorCategory.Geometry, Assert.Single(categories));
        Assert.Single(text.Split('\n').Where(x => x.Contains("outside the field")));
        Assert.Contains("'job'", text);
    }

    [Fact]
    public void ProfileOptionsWithoutStagesRunAllStagesAndMotfFollowsTheJob()
    {
        // Expected results: NoEvents alone becomes ALL_ACTIVE | NoEvents. NoListUpload alone
        // becomes Execute | NoListUpload. Rebuild stays as it is.
        Assert.Equal(ExecutorOptions.ALL_ACTIVE | ExecutorOptions.NoEvents,
            JobElementExecutorCoordinator.ResolveExecutorOptions(ExecutorOptions.NoEvents, MarkOnTheFlyMode.Off));
        Assert.Equal(ExecutorOptions.Execute | ExecutorOptions.NoListUpload,
            JobElementExecutorCoordinator.ResolveExecutorOptions(ExecutorOptions.NoListUpload, MarkOnTheFlyMode.Off));
        Assert.Equal(ExecutorOptions.Rebuild, JobElementExecutorCoordinator.ResolveExecutorOptions(ExecutorOptions.Rebuild, MarkOnTheFlyMode.Off));
        // With mark-on-the-fly On, EnableMarkOnTheFly is added, unless IgnoreMakeOnTheFlyPreview
        // is among the options.
        Assert.True(JobElementExecutorCoordinator.ResolveExecutorOptions(ExecutorOptions.ALL_ACTIVE, MarkOnTheFlyMode.On).HasFlag(ExecutorOptions.EnableMarkOnTheFly));
        Assert.False(JobElementExecutorCoordinator.ResolveExecutorOptions(ExecutorOptions.IgnoreMakeOnTheFlyPreview, MarkOnTheFlyMode.On).HasFlag(ExecutorOptions.EnableMarkOnTheFly));
    }

    [Fact]
    public void ListPoolsFollowTheProfileAndHandOutFreeListsOnly()
    {
        // Lists 1 (Static) and 3 (PoolOne) end up together in the Static pool, and list 10
        // (PoolTwo) in the Stream pool, so there are two pools.
        var map = new Dictionary<int, PoolType> { { 3, PoolType.PoolOne }, { 1, PoolType.Static }, { 10, PoolType.PoolTwo } };
        var pools = JobElementExecutorCoordinator.CreateListPools(map);

        Assert.Equal(2, pools.Count);
        Assert.Equal(1, pools[PoolType.Stream].Count);
        var pool = pools[PoolType.Static];
        // Acquire(2) hands out 1 and 3. Acquire(1) then finds nothing free and returns empty.
        // Acquire(3) asks for more lists than the pool holds and throws. Releasing list 10, which
        // is not in this pool, also throws. Once 3 is released, it can be acquired again.
        Assert.Equal(new List<int> { 1, 3 }, pool.Acquire(2));
        Assert.Empty(pool.Acquire(1));
        Assert.Throws<ApplicationException>(() => pool.Acquire(3));
        Assert.Throws<ApplicationException>(() => pool.Release(new List<int> { 10 }));

        pool.Release(new List<int> { 3 });
        Assert.Equal(new List<int> { 3 }, pool.Acquire(1));
    }

    // The device panel's pointer test pattern runs an on-card profile whose only list is virtual 91:
    // the root flow takes it as its single list.
    [Fact]
    public void ThePointerPatternsRootFlowAcquiresItsVirtualList91()
    {
        // The root flow's pool type and list count, applied to the pools made from the same map,
        // give exactly list 91.
        var map = new Dictionary<int, PoolType> { { 91, PoolType.Virtual } };
        var rootFlow = JobElementExecutorCoordinator.CreateAllocationInfo(ExecutorOptions.ALL_ACTIVE, map, false);

        Assert.Equal(new List<int> { 91 }, JobElementExecutorCoordinator.CreateListPools(map)[rootFlow.ReqPoolType].Acquire(rootFlow.ReqLists));
    }

    [Fact]
    public void StreamingElementsTakeEveryListOfTheStreamPoolOtherElementsOneStaticList()
    {
        // Streaming with two Stream lists takes both lists, with RepeatMode SetOnce, and adds the
        // Stream flag to the options. The non-streaming element takes one Static list and keeps
        // its options unchanged.
        var map = new Dictionary<int, PoolType> { { 0, PoolType.Static }, { 10, PoolType.Stream }, { 11, PoolType.Stream } };

        var stream = JobElementExecutorCoordinator.CreateAllocationInfo(ExecutorOptions.ALL_ACTIVE | ExecutorOptions.OBEY_LAYER_STATE, map, true);
        Assert.Equal((2, PoolType.Stream, RepeatMode.SetOnce), (stream.ReqLists, stream.ReqPoolType, stream.RepeatMode));
        Assert.Equal(ExecutorOptions.ALL_ACTIVE | ExecutorOptions.OBEY_LAYER_STATE | ExecutorOptions.Stream, stream.ExecutorOptions);

        var automation = JobElementExecutorCoordinator.CreateAllocationInfo(ExecutorOptions.ALL_ACTIVE, map, false);
        Assert.Equal((1, PoolType.Static, ExecutorOptions.ALL_ACTIVE), (automation.ReqLists, automation.ReqPoolType, automation.ExecutorOptions));

        // A run kept on the card and a profile with one stream list do not stream.
        Assert.Equal(PoolType.Static, JobElementExecutorCoordinator.CreateAllocationInfo(ExecutorOptions.Execute, map, true).ReqPoolType);
        // With list 11 removed, only one Stream list is left, and even a streaming element falls
        // back to the Static pool.
        map.Remove(11);
        Assert.Equal(PoolType.Static, JobElementExecutorCoordinator.CreateAllocationInfo(ExecutorOptions.ALL_ACTIVE, map, true).ReqPoolType);
    }

    // A job's version is stored as Newtonsoft writes a Version: missing parts as -1.
    [Fact]
    public void AStoredJobVersionOfTwoOrThreePartsReadsBack()
    {
        // Each version is written by Newtonsoft's default writer and read back with
        // VersionJsonConverter, and must equal the original.
        foreach (var version in new[] { new Version(1, 2), new Version(1, 0, 2) })
            Assert.Equal(version, JsonConvert.DeserializeObject<Version>(JsonConvert.SerializeObject(version), new VersionJsonConverter()));
    }
}
