using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using DrameRex.Domain;
using DrameRex.Domain.DataContract;
using DrameRex.Domain.Enums;
using Xunit;

namespace EndpointAgentDeploymentTool.Tests.Domain
{
    /// <summary>
    /// OU tree selection and the OU -> console group rules behind the AD import (J19).
    /// </summary>
    public class ADImportTreeTests
    {
        #region Helpers

        /// <summary>
        /// Console client whose every group link fails.
        /// </summary>
        private class RefusingConsole : RealProxy
        {
            public RefusingConsole() : base(typeof(INebulaCommunication)) { }

            public INebulaCommunication Client => (INebulaCommunication)GetTransparentProxy();

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName != nameof(INebulaCommunication.LinkGroup))
                {
                    throw new NotSupportedException(call.MethodName);
                }
                return new ReturnMessage(Task.FromResult(false), null, 0, call.LogicalCallContext, call);
            }
        }

        private static readonly Guid RootId = Guid.NewGuid(), MidId = Guid.NewGuid(), LeafId = Guid.NewGuid(), SideId = Guid.NewGuid();

        /// <summary>Corp { Sales { EMEA }, IT }</summary>
        private static OrganizationalUnit Tree(out OrganizationalUnit sales, out OrganizationalUnit emea, out OrganizationalUnit it)
        {
            var root = new OrganizationalUnit("Corp", RootId);
            sales = new OrganizationalUnit("Sales", MidId);
            emea = new OrganizationalUnit("EMEA", LeafId);
            it = new OrganizationalUnit("IT", SideId);
            sales.Children.Add(emea);
            root.Children.Add(sales);
            root.Children.Add(it);
            return root;
        }

        #endregion

        [Fact]
        public void TriStateSelectionSpreadsDownAndSumsUp()
        {
            var root = Tree(out var sales, out var emea, out var it);

            it.IsSelected = true;
            Assert.Null(root.IsSelected);
            Assert.Equal(new[] { it }, root.GetSelected());

            sales.IsSelected = true;
            Assert.True(emea.IsSelected);
            Assert.True(root.IsSelected);

            root.IsSelected = false;
            Assert.All(new[] { sales, emea, it }, ou => Assert.False(ou.IsSelected));
        }

        [Fact]
        public void BinarySelectionKeepsEachUnitOnItsOwn()
        {
            var root = Tree(out var sales, out var emea, out var it);
            root.SelectionType = SelectionType.Binary;

            root.IsSelected = true;
            emea.IsSelected = true;

            Assert.False(sales.IsSelected);
            Assert.Equal(new[] { root }, root.GetFirstSelects(true));
            Assert.Equal(new[] { emea }, root.GetFirstSelects(false));
            Assert.Equal(new[] { root, emea }, root.GetSelected());
            Assert.Equal(new List<string> { "Corp", "Sales", "EMEA" }, emea.FullPath);
        }

        [Fact]
        public void SelectedUnitsBecomeGroupsNestedPastUnselectedOnes()
        {
            var root = Tree(out var sales, out var emea, out var it);
            root.SelectionType = SelectionType.Binary;
            root.IsSelected = true;
            emea.IsSelected = true;

            var group = Assert.Single(root.CreateNebulaGroups());

            Assert.Equal("Corp", group.Name);
            Assert.Equal(RootId.ToString(), group.OuObjectId);
            Assert.True(group.IsNew);
            var child = Assert.Single(group.Children);
            Assert.Equal(LeafId.ToString(), child.OuObjectId);
            Assert.Equal("EMEA", Assert.Single(sales.CreateNebulaGroups()).Name);
            Assert.Empty(it.CreateNebulaGroups());
        }

        [Fact]
        public void GroupMapLinksUnitsToTheirGroups()
        {
            var root = Tree(out var sales, out var emea, out var it);
            var console = new NebulaGroup(new Group { Id = "1", Name = "Corp", OuObjectId = RootId.ToString() });
            console.Children.Add(new NebulaGroup(new Group { Id = "2", Name = "EMEA", ParentId = "1", OuObjectId = LeafId.ToString() }));
            console.Children.Add(new NebulaGroup(new Group { Id = "3", Name = "Other", ParentId = "1" }));

            var map = new Dictionary<string, NebulaGroup>();
            console.FillInOUNebulaMap(ref map);
            root.UpdateNebulaGroupsFromMap(map);

            Assert.Equal(2, map.Count);
            Assert.Same(console, root.NebulaGroup);
            Assert.Equal("2", emea.NebulaGroup.Id);
            Assert.Null(sales.NebulaGroup);
        }

        [Fact]
        public async Task CreateInCloudThrowsWhenALinkFails()
        {
            var group = new NebulaGroup(new Group { Id = "7", Name = "Corp" });
            group.Link("ou");

            await Assert.ThrowsAsync<InvalidOperationException>(() => group.CreateGroupInNebulaCloud(new RefusingConsole().Client));
        }
    }
}
