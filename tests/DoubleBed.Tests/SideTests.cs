/*
 * Tests the two claimable sides of a split dragon bed with two profiles at one machine: As makes
 * one profile Game's local profile and returns its Player. The constructor creates the Game, loads
 * the plugin, makes both players and places one bed whose root Bed is side 1 and whose second-side
 * Bed is side 2. Owners are read back from the piece's ZDO and spawn points from each profile;
 * Dispose clears Game.instance after the host.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DoubleBed.Tests;

/// <summary>Jobs 5 to 8: two players at one machine, taking turns as the local profile.</summary>
public sealed class SideTests : System.IDisposable
{
	readonly PlayerProfile m_astrid = new(101, "Astrid"), m_bjorn = new(202, "Bjorn");
	readonly Player m_astridPlayer, m_bjornPlayer;
	readonly Host m_host = new();
	readonly GameObject m_piece;
	readonly Bed m_side1, m_side2;

	public SideTests()
	{
		new Game(m_astrid);
		m_host.Load();
		m_astridPlayer = Player.Create("Astrid");
		m_bjornPlayer = Player.Create("Bjorn");
		m_piece = Host.Place("piece_bed02");
		m_side1 = m_piece.GetComponent<Bed>();
		m_side2 = BedSides.SecondSide(m_piece);
	}

	public void Dispose()
	{
		m_host.Dispose();
		Game.instance = null;
	}

	Player As(PlayerProfile profile)
	{
		// IsMine and the spawn points follow the profile set here.
		Game.instance.SetPlayerProfile(profile);
		return profile == m_astrid ? m_astridPlayer : m_bjornPlayer;
	}

	[Fact]
	public void ClaimingSideTwoLeavesSideOneAndUsesThePluginsKeys()
	{
		Assert.True(m_side2.Interact(As(m_astrid), false, false));
		ZDO zdo = m_piece.GetComponent<ZNetView>().GetZDO();
		Assert.Equal(0, m_side1.GetOwner());
		Assert.Equal(101, m_side2.GetOwner());
		Assert.Equal("Astrid", m_side2.GetOwnerName());
		// Side 2's claim leaves the game's own owner key at 0 and goes under BedSides.SideOwner.
		Assert.Equal(0, zdo.GetLong(ZDOVars.s_owner));
		Assert.Equal(101, zdo.GetLong(BedSides.SideOwner));
		Assert.Equal(m_side2.m_spawnPoint.position, m_astrid.GetCustomSpawnPoint());
	}

	[Fact]
	public void TwoPlayersOwnOneSideEach()
	{
		// Beds placed later from the same prefabs keep their own owners.
		GameObject otherDragon = Host.Place("piece_bed02");
		Bed single = Host.Place("bed").GetComponent<Bed>(), otherSingle = Host.Place("bed").GetComponent<Bed>();
		m_side1.Interact(As(m_astrid), false, false);
		m_side2.Interact(As(m_bjorn), false, false);
		// Called without As: the local profile is still 202 from the line above.
		single.Interact(m_bjornPlayer, false, false);
		Assert.Equal(0, otherDragon.GetComponent<Bed>().GetOwner());
		Assert.Equal(0, BedSides.SecondSide(otherDragon).GetOwner());
		Assert.Equal(202, single.GetOwner());
		Assert.Equal(0, otherSingle.GetOwner());
		Assert.True(m_side2.IsMine());
		Assert.False(m_side1.IsMine());
		As(m_astrid);
		Assert.True(m_side1.IsMine());
		Assert.False(m_side2.IsMine());
		// Alt use on a side another profile owns fails, shows the owner's message and leaves the
		// owner alone.
		Assert.False(m_side2.Interact(m_astridPlayer, false, true));
		Assert.Equal("Bjorn's bed", m_astridPlayer.m_messages.Last());
		Assert.Equal(202, m_side2.GetOwner());
	}

	[Fact]
	public void UnclaimingMovesOrDropsTheSpawnPoint()
	{
		Player astrid = As(m_astrid);
		m_side1.Interact(astrid, false, false);
		m_side2.Interact(astrid, false, false);
		// Owning both sides puts the spawn point at the middle point under the second side.
		Vector3 middle = m_piece.transform.Find("DoubleBed_side2/spawnpoint_both").position;
		Assert.Equal(middle, m_astrid.GetCustomSpawnPoint());
		// Both were hers and this one current: the spawn moves to the other side.
		Assert.False(m_side1.Interact(astrid, false, true));
		Assert.Equal("Bed unclaimed", astrid.m_messages.Last());
		Assert.Equal(0, m_side1.GetOwner());
		Assert.Equal(m_side2.m_spawnPoint.position, m_astrid.GetCustomSpawnPoint());
		// Only this one was hers, and current: the spawn is dropped.
		m_side2.Interact(astrid, false, true);
		Assert.Equal(0, m_side2.GetOwner());
		Assert.False(m_astrid.HaveCustomSpawnPoint());
	}

	[Fact]
	public void AltUseOnAOnePersonBedDoesWhatTheGameDoes()
	{
		Bed single = Host.Place("bed").GetComponent<Bed>();
		Player astrid = As(m_astrid);
		single.Interact(astrid, false, false);
		// On a one-person bed alt use lies down and keeps the claim, with no unclaim line.
		single.Interact(astrid, false, true);
		Assert.Equal(101, single.GetOwner());
		Assert.True(astrid.InBed());
		Assert.DoesNotContain("Unclaim", single.GetHoverText());
	}

	[Fact]
	public void HoverTextOfYourOwnSideEndsInTheUnclaimLine()
	{
		m_side1.Interact(As(m_astrid), false, false);
		Assert.EndsWith("[<color=yellow><b>Left Shift + E</b></color>] Unclaim", m_side1.GetHoverText());
		Assert.DoesNotContain("Unclaim", m_side2.GetHoverText());
		// Gamepad hints need both static flags; the finally clears them so later tests see
		// keyboard hints.
		ZInput.s_nonClassic = ZInput.s_gamepadActive = true;
		try
		{
			Assert.EndsWith("[<color=yellow><b>LT + A</b></color>] Unclaim", m_side1.GetHoverText());
		}
		finally
		{
			ZInput.s_nonClassic = ZInput.s_gamepadActive = false;
		}
	}

	[Fact]
	public void LyingDownAttachesAtTheSidesPointOrTheMiddle()
	{
		Player bjorn = As(m_bjorn);
		m_side2.Interact(bjorn, false, false);
		// The first interaction claims, the second lies down at side 2's point, attached to the
		// piece root.
		m_side2.Interact(bjorn, false, false);
		Assert.True(bjorn.InBed());
		Assert.Equal(m_side2.m_spawnPoint.position, bjorn.transform.position);
		Assert.Same(m_piece, bjorn.GetAttachColliderRoot());

		bjorn.AttachStop();
		m_side1.Interact(bjorn, false, false);
		// Now owning both sides, lying on side 1 puts the player at the middle, which both sides
		// report as their spawn point.
		m_side1.Interact(bjorn, false, false);
		Vector3 middle = m_piece.transform.Find("DoubleBed_side2/spawnpoint_both").position;
		Assert.Equal(middle, bjorn.transform.position);
		Assert.Equal(middle, m_side1.GetSpawnPoint());
		Assert.Equal(middle, m_side2.GetSpawnPoint());
	}

	[Fact]
	public void DestroyingTheBedRemovesSideTwosSpawnPointOnlyForTheViewsOwner()
	{
		m_side2.Interact(As(m_astrid), false, false);
		GameObject other = Host.Place("piece_bed02");
		BedSides.SecondSide(other).Interact(As(m_bjorn), false, false);
		// The view's owner is set to another id, so this destruction keeps the spawn point.
		other.GetComponent<ZNetView>().GetZDO().SetOwner(999);
		other.GetComponent<WearNTear>().Destroy();
		Assert.True(m_bjorn.HaveCustomSpawnPoint());

		As(m_astrid);
		m_piece.GetComponent<WearNTear>().Destroy();
		Assert.False(m_astrid.HaveCustomSpawnPoint());
		// One frame later the destroyed piece compares false.
		m_host.Frames(1);
		Assert.False(m_piece);
	}
}
