/*
 * Checks the closure rules of LaneManagementService against the corridor matrix built from the
 * seed configuration. Each test builds a fresh matrix through Matrix, which sets the given tags on
 * modules picked by id, runs one service step, and reads the outcome back through Tags. Module ids
 * read as panel then lane: 1032 is the second lane of panel 103, found at row 2, index 1. The
 * constructor resets the shared fixture first, so each test starts from the seed data whatever ran
 * before.
 */
using System.Collections.Generic;
using System.Linq;
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
using Braroro.Calvavia.TC.LCSEngine.Services;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Svc.LCSEngine.Tests
{
    /// <summary>
    /// The closure rules of LaneManagementService on the seed corridor: rows are panels 101 (downstream) to 104 (upstream),
    /// columns the lanes from the left one.
    /// </summary>
    [Collection(ServiceCollection.Name)]
    public class LaneManagementServiceRulesTests
    {
        private readonly LaneManagementService service;

        public LaneManagementServiceRulesTests(ServiceFixture fixture)
        {
            // The fixture is shared by the whole collection, so the working data goes back to the
            // seed before the service is resolved.
            fixture.Reset();
            this.service = fixture.Factory.Services.GetRequiredService<LaneManagementService>();
        }

        private List<(string, Panel, List<Module>)> Matrix(params (int moduleId, string tag)[] tags)
        {
            var matrix = this.service.CreateMatrixFromConfig(ServiceFixture.StreetId);
            foreach (var (moduleId, tag) in tags)
            {
                // Single throws when an id is missing or repeated, so a mistyped module id fails
                // at setup instead of tagging nothing.
                matrix.SelectMany(r => r.Item3).Single(m => m.ModuleId == moduleId.ToString()).ImgTag = tag;
            }

            return matrix;
        }

        private static Dictionary<int, string> Tags(List<(string, Panel, List<Module>)> matrix)
        {
            // Untagged modules (null) are left out, so Count gives the number of tagged modules
            // only.
            return matrix.SelectMany(r => r.Item3).Where(m => m.ImgTag != null).ToDictionary(m => int.Parse(m.ModuleId), m => m.ImgTag);
        }

        [Fact]
        public void Clone_KeepsARowsModulesTheModulesOfItsPanelGroups()
        {
            var matrix = Matrix();

            var clone = matrix.Clone();

            // After cloning, a row's module list and its panel's first group still hold the same
            // objects, so tagging one tags the other.
            Assert.Same(clone[1].Item3[0], clone[1].Item2.Lcs.Groups[0].Modules[0]);
            // The clone's modules are new objects, so steps run on the clone leave the original
            // matrix untouched.
            Assert.NotSame(matrix[1].Item3[0], clone[1].Item3[0]);
        }

        [Fact]
        public void ExtractClosures_KeepTheirSideOnlyAndLeaveTheMatrixAlone()
        {
            // Lane 1 of panel 102 is closed on the left side; lanes 2 and 3 of panel 103 are
            // closed on the right side.
            var matrix = Matrix((1021, LaneTag.LC_RED_CROSS), (1032, LaneTag.LC_RED_CROSS), (1033, LaneTag.LC_RED_CROSS));

            var (left, leftCount, leftModules) = this.service.ExtractLeftClosures(matrix);
            var (right, rightCount, rightModules) = this.service.ExtractRightClosures(matrix);

            Assert.Equal(new Dictionary<int, string> { [1021] = LaneTag.LC_RED_CROSS }, Tags(left));
            Assert.Equal(1, leftCount);
            Assert.Equal("1021", leftModules.Single().ModuleId);
            Assert.Equal(new Dictionary<int, string> { [1032] = LaneTag.LC_RED_CROSS, [1033] = LaneTag.LC_RED_CROSS }, Tags(right));
            // Two closed lanes on one panel give a count of 1 and a single module, the outermost
            // one, 1033.
            Assert.Equal(1, rightCount);
            Assert.Equal("1033", rightModules.Single().ModuleId);
            // The input still holds its three tags, so extraction works on copies.
            Assert.Equal(3, Tags(matrix).Count);
        }

        [Fact]
        public void ApplyClosures_AnnounceTheClosureUpstream()
        {
            // Lanes 1 and 2 of panel 102 are closed; upstream, 103 gets a cross on lane 1 and a
            // right arrow on lane 2, and 104 a right arrow on lane 1.
            var left = Matrix((1021, LaneTag.LC_RED_CROSS), (1022, LaneTag.LC_RED_CROSS));
            this.service.ApplyLeftClosure(left);
            Assert.Equal(LaneTag.LC_RED_CROSS, Tags(left)[1031]);
            Assert.Equal(LaneTag.LC_YELLOW_RIGHT_ARROW, Tags(left)[1032]);
            Assert.Equal(LaneTag.LC_YELLOW_RIGHT_ARROW, Tags(left)[1041]);

            // panel 102 with two lanes only: the closure of 101 still goes on upstream
            var narrower = Matrix((1011, LaneTag.LC_RED_CROSS), (1012, LaneTag.LC_RED_CROSS), (1013, LaneTag.LC_RED_CROSS));
            // This drops the third lane of row 1, panel 102.
            narrower[1].Item3.RemoveAt(2);
            this.service.ApplyLeftClosure(narrower);
            Assert.Equal(LaneTag.LC_YELLOW_RIGHT_ARROW, Tags(narrower)[1032]);

            var right = Matrix((1023, LaneTag.LC_RED_CROSS));
            this.service.ApplyRightClosure(right);
            Assert.Equal(LaneTag.LC_YELLOW_LEFT_ARROW, Tags(right)[1033]);
            // Only 1023 and its arrow on 1033 are tagged, so the right closure adds nothing else.
            Assert.Equal(2, Tags(right).Count);
        }

        [Theory]
        [InlineData(LaneTag.LC_YELLOW_RIGHT_ARROW, LaneTag.LC_RED_CROSS, LaneTag.LC_RED_CROSS)]
        [InlineData("LIMIT_80", LaneTag.LC_YELLOW_LEFT_ARROW, LaneTag.LC_YELLOW_LEFT_ARROW)]
        [InlineData(LaneTag.LC_YELLOW_RIGHT_ARROW, "LIMIT_60", LaneTag.LC_YELLOW_RIGHT_ARROW)]
        [InlineData(LaneTag.LC_YELLOW_RIGHT_ARROW, LaneTag.LC_YELLOW_LEFT_ARROW, LaneTag.LC_YELLOW_LEFT_ARROW)]
        [InlineData("LIMIT_80", "LIMIT_60", "LIMIT_80")]
        [InlineData(null, "LIMIT_60", "LIMIT_60")]
        public void MergeMatrices_MergesTheTagsOfEachModule(string baseTag, string currentTag, string merged)
        {
            // Both matrices tag only 1022, lane 2 of panel 102, found at result[1].Item3[1]; each
            // row gives the base tag, the current tag and the expected merge, e.g. base LIMIT_80
            // with current LIMIT_60 keeps LIMIT_80.
            var result = this.service.MergeMatrices(Matrix((1022, baseTag)), Matrix((1022, currentTag)));

            Assert.Equal(merged, result[1].Item3[1].ImgTag);
        }

        [Fact]
        public void VerifyDownstreamPanel_ClosesAnArrowThatLeadsIntoAClosure()
        {
            // Lanes 2 and 3 of panel 103 are closed; the left arrow on 1022 becomes a cross while
            // the one on 1012 stays.
            var matrix = Matrix((1032, LaneTag.LC_RED_CROSS), (1033, LaneTag.LC_RED_CROSS), (1022, LaneTag.LC_YELLOW_LEFT_ARROW), (1012, LaneTag.LC_YELLOW_LEFT_ARROW));

            this.service.VerifyDownstreamPanel(matrix);

            Assert.Equal(LaneTag.LC_RED_CROSS, Tags(matrix)[1022]);
            Assert.Equal(LaneTag.LC_YELLOW_LEFT_ARROW, Tags(matrix)[1012]);

            // a special closure, kept through the merge, is skipped
            var special = Matrix((1032, LaneTag.LC_RED_CROSS), (1033, LaneTag.LC_RED_CROSS), (1022, LaneTag.LC_YELLOW_LEFT_ARROW));
            // This is module 1032, flagged on the base matrix before merging with an untagged one.
            special[2].Item3[1].IsSpecialClosure = true;
            var merged = this.service.MergeMatrices(special, Matrix());
            this.service.VerifyDownstreamPanel(merged);
            Assert.Equal(LaneTag.LC_YELLOW_LEFT_ARROW, Tags(merged)[1022]);
        }

        [Fact]
        public void HandleSpecialClosures_AnnounceAClosedDestinationOnItsDivergence()
        {
            var matrix = Matrix((1022, LaneTag.LC_RED_CROSS));
            var destination = matrix[1].Item3[1];
            // The destination is the closed module 1022; its divergence is 1033, lane 3 of panel
            // 103.
            var divergence = matrix[2].Item3[2];
            destination.IsDestionationDivergence = true;
            destination.Divergence = new List<Module> { divergence };

            this.service.HandleSpecialClosures(matrix);

            Assert.Equal(LaneTag.LC_YELLOW_RIGHT_ARROW, divergence.ImgTag);
            Assert.True(divergence.IsSpecialClosure);
            Assert.True(destination.IsSpecialClosure);
        }
    }
}
