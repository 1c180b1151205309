namespace Obriren.Entity.Monster
{
    /// <summary>
    /// A monster with a boss profile (stagger points and recovery).
    /// </summary>
    public interface IBossMonster : IMonster
    {
        new BossMonsterProfile Profile { get; }
    }

    /// <summary>
    /// A boss monster whose profile is typed as TProfile.
    /// </summary>
    public interface IBossMonster<TProfile> : IBossMonster, IMonster<TProfile>
        where TProfile : BossMonsterProfile
    {
    }
}
