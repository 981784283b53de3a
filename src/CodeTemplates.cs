namespace codelanguage
{
    /// <summary>Starter source for a new project; it matches the icons and map that CreateDefaultProjectAssets writes.</summary>
    public static class CodeTemplates
    {
        public static string CreateProjectSource(string projectName) => $@"// {projectName}
world {{
    mob = /mob/player
}}

turf {{
    icon = ""turf.cpi""
}}

turf/space {{
    icon_state = ""space""
}}

turf/floor {{
    icon_state = ""floor""
}}

turf/wall {{
    icon_state = ""wall""
    density = 1
}}

obj/item {{
    icon = ""obj.cpi""
    icon_state = ""item""
}}

mob/player {{
    icon = ""mob.cpi""
    icon_state = ""player""

    proc/Login() {{
        world << ""Welcome to {projectName}, [src.name]!""
        return 1
    }}
}}
";
    }
}
